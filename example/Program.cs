// Plays the host's part: creates Dock Speed and calls its Awake as BepInEx and the engine do, then,
// as the game does, ticks a station's drone trip and its ships' round trips, one to an ordinary
// station and one to an orbital collector, and prints the ticks each phase took.
using System;
using System.Reflection;
using DockSpeed;

var home = new StationComponent
{
    workDroneDatas = new[] { new DroneData { stage = 1, distance = 400f } },
    workShipDatas = new[]
    {
        new ShipData { otherGId = 2, direction = 1, itemCount = 1000 },
        new ShipData { otherGId = 3, direction = 1 },
    },
};
var pool = new[] { null, home, new StationComponent(), new StationComponent { isCollector = true } };

var plugin = new DockSpeedPlugin();
typeof(DockSpeedPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

var drone = new int[4];
while (home.workDroneDatas[0].stage != 0)
{
    drone[home.workDroneDatas[0].stage]++;
    home.InternalTickLocal(1f / 60f, 8f);
}
Console.WriteLine("drone: takeoff " + drone[1] + ", flight " + drone[2] + ", landing " + drone[3]);

var ships = new int[2, 2, 6];
while (Array.Exists(home.workShipDatas, ship => ship.stage >= 0))
{
    for (int j = 0; j < 2; j++)
    {
        ShipData ship = home.workShipDatas[j];
        if (ship.stage >= 0) ships[j, ship.direction > 0 ? 0 : 1, ship.stage]++;
    }
    home.InternalTickRemote(0, 1f / 60f, 600f, 6000f, 1000, pool);
}
for (int j = 0; j < 2; j++)
    for (int leg = 0; leg < 2; leg++)
        Console.WriteLine("ship to the " + (j == 0 ? "ordinary station" : "collector") + (leg == 0 ? ", outbound" : ", back")
            + ": pad " + ships[j, leg, 0] + ", lift " + ships[j, leg, 1] + ", flight " + (ships[j, leg, 2] + ships[j, leg, 3])
            + ", landing " + ships[j, leg, 4] + ", pad " + ships[j, leg, 5]);
