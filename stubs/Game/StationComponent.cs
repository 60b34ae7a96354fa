// Stands in for the game's station code, which can't be had here: the lines Dock Speed's
// transpilers look for, and what a drone's trip and a ship's round trip need to run through them.
using UnityEngine;

public struct DroneData
{
    public int stage;       // 1 takeoff, 2 flight, 3 landing, 0 landed
    public float t;         // progress of the stage, 0 to 1
    public float distance;
}

public struct ShipData
{
    public int stage;       // 0 leaving a pad, 1 lift, 2 flight before warp, 3 after warp, 4 landing, 5 reaching a pad, -1 home
    public int direction;   // 1 outbound, -1 on the way back
    public int otherGId;    // the other station's index in the station pool
    public int itemCount;
    public float t;         // progress of the stage, 0 to 1
    public float speed;
}

public class StationComponent
{
    private const float WARP_DISTANCE = 40000f;

    public bool isCollector;
    public DroneData[] workDroneDatas;
    public ShipData[] workShipDatas;

    public void InternalTickLocal(float dt, float droneSpeed)
    {
        float ticks = dt * 60f;
        float liftStep = 0.016666668f * ticks;
        for (int i = 0; i < workDroneDatas.Length; i++)
        {
            ref DroneData drone = ref workDroneDatas[i];
            if (drone.stage == 2) drone.t += droneSpeed * ticks / drone.distance;
            else if (drone.stage != 0) drone.t += liftStep;
            if (drone.t >= 1f)
            {
                drone.t = 0f;
                drone.stage = drone.stage == 3 ? 0 : drone.stage + 1;
            }
        }
    }

    // timeGene stands for an argument of the game's that this stand-in does not use; the warp
    // itself is not modelled.
    public void InternalTickRemote(int timeGene, float dt, float shipSailSpeed, float shipWarpSpeed, int shipCarries, StationComponent[] gStationPool)
    {
        // Declared up front, in the slots the plug-in reads: the lift term is local 8 and the
        // performance factor local 10.
        int shipCount = workShipDatas.Length;
        int j;
        StationComponent remote;
        bool outbound, leaving, reaching, lifting, arrived;
        float ticks = dt * 60f;
        float warpRatio = shipWarpSpeed / shipSailSpeed;
        float factor = Mathf.Log(warpRatio) + 1f;
        float liftStep = ticks * 0.006f + 1e-05f;
        float accel = shipSailSpeed * 0.12f * factor;
        for (j = 0; j < shipCount; j++)
        {
            ref ShipData ship = ref workShipDatas[j];
            if (ship.stage < 0) continue;
            outbound = ship.direction > 0;
            leaving = ship.stage == 0;
            reaching = ship.stage == 5;
            lifting = ship.stage == 1 || ship.stage == 4;
            // Each leg's pads are stepped in code of their own, so each pad constant stands twice.
            if (leaving && outbound) ship.t += 0.03335f;
            else if (leaving) ship.t += 0.03335f;
            else if (reaching && outbound) ship.t += 0.0334f;
            else if (reaching) ship.t += 0.0334f;
            else if (lifting) ship.t += liftStep;
            else if (ship.stage == 2)
            {
                ship.speed += accel;
                ship.t += ship.speed / WARP_DISTANCE;
            }
            else if ((ship.speed -= accel) <= 0f)
            {
                ship.speed = 0f;
                ship.t = 1f;
            }
            arrived = ship.t >= 1f;
            if (!arrived) continue;
            ship.t = 0f;
            if (!reaching) ship.stage++;
            else if (outbound)
            {
                // Docked at the other station: it takes the cargo, and a collector loads the ship.
                remote = gStationPool[ship.otherGId];
                ship.itemCount = remote.isCollector ? shipCarries : 0;
                ship.direction = -1;
                ship.stage = 0;
            }
            else
            {
                ship.itemCount = 0;
                ship.stage = -1;
            }
        }
    }
}
