/*
 * Runs the plug-in against the stub station code and checks what its patches do. Each test calls
 * Start, which writes a config file into a new working directory, removes earlier patches and runs
 * Awake. The test then either ticks drones and ships through the patched methods and compares tick
 * counts per stage, or runs a transpiler by reflection on the unpatched IL and checks the
 * instructions it returns. Everything printed during a test goes into a buffer, so the tests can
 * count the plug-in's log lines. Ship runs share the static Pool, in which stations 0 and 3 are
 * collectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using DockSpeed;
using HarmonyLib;
using Xunit;

// Harmony patches are global to the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DockSpeed.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose bracket every
    /// test: output is captured from the test's start and restored at its end.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        // Stations 0 and 3 are orbital collectors. The plug-in logs a route state once per process,
        // so each test that reads such a line flies to a station of its own.
        private static readonly StationComponent[] Pool =
            Enumerable.Range(0, 6).Select(i => new StationComponent { isCollector = i == 0 || i == 3 }).ToArray();

        /// <summary>
        /// The writer in place before the test, which Dispose puts back so output printed after the
        /// test is not captured.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        public PluginTests()
        {
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(console);
        }

        /// <summary>Starts the plug-in as the loader does, in a working directory of its own whose config file holds these values (null: none).</summary>
        private static void Start(string drone = "1", string ship = "1", string flight = "1")
        {
            _ = typeof(StationComponent).Assembly; // the game's code is loaded before plug-ins start
            // A fresh temporary directory for each call keeps one start's config file from being
            // read by another start.
            string dir = Directory.CreateTempSubdirectory("dockspeed").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            var values = new[] { ("DroneDockSpeedMultiplier", drone), ("ShipDockSpeedMultiplier", ship), ("ShipFlightPhaseMultiplier", flight) };
            // Values go under [General] as key = value lines, and the stub ConfigFile reads a
            // value only under the section it is bound to; a null value leaves its key out, so the
            // setting keeps its default.
            File.WriteAllLines(Path.Combine(dir, "BepInEx", "config", DockSpeedPlugin.GUID + ".cfg"),
                values.Where(pair => pair.Item2 != null).Select(pair => pair.Item1 + " = " + pair.Item2).Prepend("[General]"));
            // Must come before the plug-in is constructed, because its base class builds the
            // config path from the current directory.
            Environment.CurrentDirectory = dir;
            // Removes the patches an earlier Start put on the station methods, so Awake patches
            // unpatched IL instead of adding transpilers on top of the earlier ones.
            new Harmony(DockSpeedPlugin.GUID).UnpatchAll(DockSpeedPlugin.GUID);
            typeof(DockSpeedPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new DockSpeedPlugin(), null);
        }

        /// <summary>Flies one drone trip; returns the ticks of takeoff, flight and landing at 1 to 3.</summary>
        private static int[] DroneTrip()
        {
            // Stage 1 is takeoff; in flight the drone gains 8 / 400 = 0.02 a tick, so the flight
            // lasts about 50 ticks.
            var station = new StationComponent { workDroneDatas = new[] { new DroneData { stage = 1, distance = 400f } } };
            var ticks = new int[4];
            while (station.workDroneDatas[0].stage != 0)
            {
                // The stage is counted before the tick, so the tick that finishes a stage still
                // counts toward it; slot 0 stays empty because the loop ends at stage 0.
                ticks[station.workDroneDatas[0].stage]++;
                station.InternalTickLocal(1f / 60f, 8f);
            }
            return ticks;
        }

        /// <summary>Ticks the ships until each is home or at stage <paramref name="stop"/>; returns the ticks by ship, leg and stage.</summary>
        private static int[,,] Fly(ShipData[] ships, int stop = -1)
        {
            // The station holds the caller's array itself, so the writes made through ref during
            // each tick show up in ships and end the loop.
            var home = new StationComponent { workShipDatas = ships };
            var ticks = new int[ships.Length, 2, 6];
            while (Array.Exists(ships, ship => ship.stage >= 0 && ship.stage != stop))
            {
                for (int j = 0; j < ships.Length; j++)
                    if (ships[j].stage >= 0 && ships[j].stage != stop) ticks[j, ships[j].direction > 0 ? 0 : 1, ships[j].stage]++;
                // A sail speed of 600 and a warp speed of 6000 give the stub a performance factor
                // of ln 10 + 1, about 3.3; 1000 is what a collector loads.
                home.InternalTickRemote(0, 1f / 60f, 600f, 6000f, 1000, Pool);
            }
            return ticks;
        }

        private static void AboutQuarter(int at1, int at4)
        {
            // Passes when four times the scaled count lies within 4 of the unscaled count: a pad
            // that steps 0.03335 a tick takes 30 ticks, four times that step takes 8, and 32 lies
            // within 26 to 34.
            Assert.InRange(at4 * 4, at1 - 4, at1 + 4);
        }

        private static List<CodeInstruction> Original(string method, out ILGenerator generator)
        {
            // Harmony reads the method's own IL body, with a generator that the transpiler can use
            // to declare locals or labels.
            return PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(StationComponent), method), out generator);
        }

        private static List<CodeInstruction> Transpile(string transpiler, List<CodeInstruction> code, ILGenerator generator)
        {
            MethodInfo method = typeof(DockSpeedPlugin).GetMethod(transpiler, BindingFlags.NonPublic | BindingFlags.Static);
            // Each transpiler is called with the code alone or with the generator as well,
            // depending on how many parameters it declares.
            object[] args = method.GetParameters().Length == 1 ? new object[] { code } : new object[] { code, generator };
            // Turned into a list so that a lazily yielded transpiler runs, and writes its log
            // lines, before the asserts.
            return ((IEnumerable<CodeInstruction>)method.Invoke(null, args)).ToList();
        }

        private static string Dump(IEnumerable<CodeInstruction> code) => string.Join("\n", code);

        /// <summary>
        /// Exact comparison with no tolerance, so a scaled constant matches only when it equals the
        /// product computed in the test.
        /// </summary>
        private static bool IsLdcR4(CodeInstruction c, float value) => c.opcode == OpCodes.Ldc_R4 && (float)c.operand == value;

        private static int CountLdcR4(IEnumerable<CodeInstruction> code, float value) => code.Count(c => IsLdcR4(c, value));

        /// <summary>
        /// The flight patch counts as present when any instruction refers to a method with this
        /// name.
        /// </summary>
        private static bool CallsBypass(IEnumerable<CodeInstruction> code) =>
            code.Any(c => c.operand is MethodInfo m && m.Name == "ShouldBypassFlightMultiplier");

        /// <summary>
        /// Counts how often the text appears in everything this test printed; escaping keeps
        /// parentheses and other characters literal.
        /// </summary>
        private int Lines(string text) => Regex.Matches(log.ToString(), Regex.Escape(text)).Count;

        [Fact]
        public void StartTakesTheSettingsFromTheConfigFileAndPatchesBothMethods()
        {
            // No flight value is written, so the expected x4 comes from the default, and the ship
            // value 50 is expected to appear as 20.
            Start(drone: "2.5", ship: "50", flight: null);

            Assert.Contains("倍率：运输机 x2.5，运输船进出塔 x20，运输船曲速前后飞行段 x4", log.ToString());
            foreach (string method in new[] { "InternalTickLocal", "InternalTickRemote" })
            {
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(StationComponent), method));
                // Each method must carry a transpiler whose owner is the plug-in's GUID.
                Assert.Contains(patches.Transpilers, patch => patch.owner == DockSpeedPlugin.GUID);
            }
        }

        [Fact]
        public void DroneTakeoffAndLandingTakeAboutAQuarterAndTheFlightAsMany()
        {
            Start();
            int[] at1 = DroneTrip();
            Start(drone: "4");
            int[] at4 = DroneTrip();

            AboutQuarter(at1[1], at4[1]);
            // The flight stage advances by speed over distance, not by the lift constant, so its
            // tick count must stay the same.
            Assert.Equal(at1[2], at4[2]);
            AboutQuarter(at1[3], at4[3]);
        }

        [Fact]
        public void ShipPadsAndLiftTakeAboutAQuarter()
        {
            Start();
            // Station 1 is not a collector, so the ship comes back empty.
            int[,,] at1 = Fly(new[] { new ShipData { otherGId = 1, direction = 1 } });
            Start(ship: "4");
            int[,,] at4 = Fly(new[] { new ShipData { otherGId = 1, direction = 1 } });

            // Stages 0 and 5 are the pads and stages 1 and 4 the lift and landing, checked on both
            // legs; flight stages 2 and 3 are left out because the flight multiplier stays at 1.
            foreach (int stage in new[] { 0, 1, 4, 5 })
                for (int leg = 0; leg < 2; leg++)
                    AboutQuarter(at1[0, leg, stage], at4[0, leg, stage]);
        }

        [Fact]
        public void ShipFlightIsShorterExceptOnACollectorRouteWhichIsLoggedOncePerDirection()
        {
            // Builds a new array for each run, because Fly moves the ships it is given until they
            // are home.
            ShipData[] Ships() => new[] { new ShipData { otherGId = 2, direction = 1 }, new ShipData { otherGId = 3, direction = 1 } };
            Start();
            int[,,] at1 = Fly(Ships());
            Start(flight: "4");
            int[,,] at4 = Fly(Ships());

            for (int leg = 0; leg < 2; leg++)
            {
                // Ship 0 flies to the ordinary station 2 and must be faster at flight x4 on both
                // legs; ship 1 flies to collector 3 and must take exactly the same number of
                // flight ticks.
                Assert.True(at4[0, leg, 2] + at4[0, leg, 3] < at1[0, leg, 2] + at1[0, leg, 3]);
                Assert.Equal(at1[1, leg, 2] + at1[1, leg, 3], at4[1, leg, 2] + at4[1, leg, 3]);
            }
            // Both runs fly to station 3 and pass the route on many ticks, yet each direction is
            // expected to be logged exactly once.
            Assert.Equal(1, Lines("轨道采集器航线识别成功：otherGId=3，方向=1（前往目标站方向）"));
            Assert.Equal(1, Lines("轨道采集器航线识别成功：otherGId=3，方向=-1（返航方向）"));
            // Ship 0 comes back from station 2 with itemCount 0, as the stub sets it, so no
            // warning is expected; compare the loaded return from station 4 in the last test.
            Assert.Equal(0, Lines("返航候选未识别为轨道采集器：otherGId=2"));
        }

        [Fact]
        public void AMultiplierOfOneLeavesTheIlAsItIs()
        {
            // At 1 every setting is neutral, and both transpilers must return IL whose text
            // matches the unpatched method's.
            Start();
            foreach (var (method, transpiler) in new[] { ("InternalTickLocal", "DroneTranspiler"), ("InternalTickRemote", "ShipTranspiler") })
            {
                List<CodeInstruction> code = Original(method, out ILGenerator generator);
                string before = Dump(code);
                Assert.Equal(before, Dump(Transpile(transpiler, code, generator)));
            }
        }

        [Fact]
        public void TheDronePatchChangesNothingAndWarnsWhenItsAnchorStandsZeroOrTwoTimes()
        {
            Start(drone: "4");
            List<CodeInstruction> none = Original("InternalTickLocal", out ILGenerator generator);
            // Setting the lift constant to 0.5 leaves the anchor present zero times.
            none.First(c => IsLdcR4(c, 0.016666668f)).operand = 0.5f;
            List<CodeInstruction> two = Original("InternalTickLocal", out generator);
            // Prepends a second product of the constant and local 0 (ticks in the stub) and pops
            // it, so the anchor appears twice while the stack stays balanced.
            two.InsertRange(0, new[]
            {
                new CodeInstruction(OpCodes.Ldc_R4, 0.016666668f), new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Mul), new CodeInstruction(OpCodes.Pop),
            });

            foreach (List<CodeInstruction> code in new[] { none, two })
            {
                string before = Dump(code);
                // An anchor that is not matched exactly once must leave the code exactly as it was
                // given.
                Assert.Equal(before, Dump(Transpile("DroneTranspiler", code, generator)));
            }
            // Each miscount is logged once, together with the count that was found.
            Assert.Equal(1, Lines("运输机补丁：匹配数为 0（应为 1）"));
            Assert.Equal(1, Lines("运输机补丁：匹配数为 2（应为 1）"));
        }

        [Fact]
        public void AMiscountedPadAnchorSkipsOnlyThePadPartAndAMissingFlightAnchorOnlyTheFlightPart()
        {
            Start(ship: "4", flight: "4");
            List<CodeInstruction> code = Original("InternalTickRemote", out ILGenerator generator);
            // One of the two leaving-pad constants becomes 0.5, so that anchor is found once
            // instead of twice.
            code.First(c => IsLdcR4(c, 0.03335f)).operand = 0.5f;
            List<CodeInstruction> padSkipped = Transpile("ShipTranspiler", code, generator);

            Assert.Contains("运输船进出塔补丁：匹配数异常（起点停靠台 1/2", log.ToString());
            // The pad part is skipped as a whole: the remaining leaving constant and both reaching
            // constants keep their values, while the flight part still inserts its bypass call.
            Assert.Equal(1, CountLdcR4(padSkipped, 0.03335f));
            Assert.Equal(2, CountLdcR4(padSkipped, 0.0334f));
            Assert.True(CallsBypass(padSkipped));

            code = Original("InternalTickRemote", out generator);
            // Changing the 0.12 in the acceleration leaves the flight part without its anchor.
            code.First(c => IsLdcR4(c, 0.12f)).operand = 0.5f;
            List<CodeInstruction> flightSkipped = Transpile("ShipTranspiler", code, generator);

            Assert.Contains("运输船飞行段补丁：性能系数、加速度局部变量或 ShipData 字段的匹配结果异常", log.ToString());
            // The pad constants are still scaled by the ship multiplier, two of each, but no
            // bypass call is added.
            Assert.Equal(2, CountLdcR4(flightSkipped, 0.03335f * 4f));
            Assert.Equal(2, CountLdcR4(flightSkipped, 0.0334f * 4f));
            Assert.False(CallsBypass(flightSkipped));
        }

        [Fact]
        public void AShipWhoseOtherGIdIsOutsideThePoolFliesAsOnAnOrdinaryRoute()
        {
            Start(flight: "4");
            // Station 0 is a collector, so a ship that read it would be exempt.
            int[,,] ticks = Fly(new[] { 2, 0, -1, Pool.Length }.Select(gid => new ShipData { stage = 2, otherGId = gid, direction = 1 }).ToArray(), stop: 4);

            // Every ship starts in flight and the run stops at landing, so only outbound stages 2
            // and 3 are counted, and each ship's count must equal that of the ship to station 2.
            for (int j = 1; j < 4; j++)
                Assert.Equal(ticks[0, 0, 2] + ticks[0, 0, 3], ticks[j, 0, 2] + ticks[j, 0, 3]);
        }

        [Fact]
        public void ALoadedReturnFromAStationThatIsNotACollectorWarnsOnce()
        {
            Start(flight: "4");
            // The ship starts in flight on the return leg, fully loaded, from station 4, which is
            // not a collector, and is ticked until home; across all those ticks the warning must
            // appear once.
            Fly(new[] { new ShipData { stage = 2, otherGId = 4, direction = -1, itemCount = 1000 } });

            Assert.Equal(1, Lines("返航候选未识别为轨道采集器：otherGId=4"));
        }
    }
}
