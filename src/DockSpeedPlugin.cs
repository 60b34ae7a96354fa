/*
 * Harmony transpilers rewrite two StationComponent tick methods so that docking phases of drones
 * and ships run faster, and optionally so that ship flight before and after warp runs faster.
 * Awake binds three multipliers and patches InternalTickLocal with DroneTranspiler and
 * InternalTickRemote with ShipTranspiler. Each multiplier is read once at patch time and baked
 * into the IL as a constant. Patch points are found by exact float literals and opcode shapes, and
 * any part whose match count is off is left unpatched. The flight part injects per-ship IL that
 * calls ShouldBypassFlightMultiplier, which reads isCollector through the static
 * CollectorFlagField set while patching and logs each route state once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace DockSpeed
{
    /// <summary>
    /// 缩短物流运输机 / 星际物流运输船在物流塔进出（停靠台与起降）阶段的耗时，
    /// 并可加快运输船曲速前后的飞行段。曲速阶段本身不受影响；
    /// 远端目标站为轨道采集器的航线自动豁免飞行段倍率。
    /// </summary>
    [BepInPlugin(GUID, MOD_NAME, VERSION)]
    public sealed class DockSpeedPlugin : BaseUnityPlugin
    {
        public const string GUID = "lanvetia.dsp.dockspeed";
        public const string MOD_NAME = "Dock Speed";
        public const string VERSION = "1.1.3";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> DroneMultiplier;
        internal static ConfigEntry<float> ShipMultiplier;
        internal static ConfigEntry<float> ShipFlightMultiplier;
        /// <summary>
        /// Log keys already emitted, so each collector route, loaded non-collector return or
        /// field-read error is logged only once; every access locks on the set itself.
        /// </summary>
        private static readonly HashSet<string> LoggedCollectorRouteStates = new HashSet<string>();

        /// <summary>
        /// Assigned by ShipTranspiler just before the flight IL is injected; while it is null,
        /// ShouldBypassFlightMultiplier always returns false.
        /// </summary>
        private static FieldInfo CollectorFlagField;

        /// <summary>
        /// These literals must equal the method's IL constants to within 1e-7, or anchor discovery
        /// finds the wrong count and the pad part is skipped.
        /// </summary>
        private const float SHIP_PAD_A = 0.03335f;   // 起点停靠台阶段常量
        private const float SHIP_PAD_B = 0.0334f;    // 终点停靠台阶段常量
        private const float SHIP_LIFT_BASE = 0.006f; // 起降阶段常量
        private const float SHIP_LIFT_ADD = 1e-05f;
        /// <summary>
        /// Drone per-tick step literal; the drone patch only fires where it is followed by Ldloc_0
        /// and Mul.
        /// </summary>
        private const float DRONE_STEP = 0.016666668f;
        /// <summary>
        /// Used both to find the acceleration expression and to rebuild it per ship, so the two
        /// uses must stay equal.
        /// </summary>
        private const float SHIP_FLIGHT_ACCEL = 0.12f;

        private void Awake()
        {
            Log = Logger;
            // The range is 1 to 20; at 1 the transpiler returns the method unchanged, because it
            // only patches when the value is above 1.
            DroneMultiplier = Config.Bind("General", "DroneDockSpeedMultiplier", 4f,
                new ConfigDescription("物流运输机（行星内）起飞和降落阶段的速度倍率。1 = 原版；4 = 这两段耗时变为约四分之一。飞行速度不受影响。",
                    new AcceptableValueRange<float>(1f, 20f)));
            ShipMultiplier = Config.Bind("General", "ShipDockSpeedMultiplier", 4f,
                new ConfigDescription("星际物流运输船进出物流塔（停靠台与起降）阶段的速度倍率。1 = 原版；4 = 这几段耗时变为约四分之一。航行和曲速速度不受影响。",
                    new AcceptableValueRange<float>(1f, 20f)));
            ShipFlightMultiplier = Config.Bind("General", "ShipFlightPhaseMultiplier", 4f,
                new ConfigDescription("星际物流运输船出塔后到进入曲速前（起飞加速、转向对准）以及退出曲速后到入塔前（减速、对准、降落）的速度倍率。1 = 原版。曲速阶段本身不受影响。倍率越大，这两段越短，但过大可能让运输船的转向轨迹变得不自然。只要该运输船的远端目标站是轨道采集器，往返该站的飞行段都会自动豁免此倍率；运行时会记录识别结果，便于确认特判是否命中。",
                    new AcceptableValueRange<float>(1f, 10f)));

            // Resolved by name at runtime; if it is missing, neither method is patched.
            Type stationType = AccessTools.TypeByName("StationComponent");
            if (stationType == null)
            {
                Log.LogError("找不到 StationComponent，模组不会生效（游戏版本可能变化）。");
                return;
            }

            var harmony = new Harmony(GUID);
            // Each TryPatch call fails independently, so a missing or failing drone patch does not
            // stop the ship patch.
            TryPatch(harmony, stationType, "InternalTickLocal", "DroneTranspiler");
            TryPatch(harmony, stationType, "InternalTickRemote", "ShipTranspiler");
            Log.LogInfo("倍率：运输机 x" + DroneMultiplier.Value + "，运输船进出塔 x" + ShipMultiplier.Value + "，运输船曲速前后飞行段 x" + ShipFlightMultiplier.Value);
        }

        private static void TryPatch(Harmony harmony, Type type, string method, string transpiler)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null)
                {
                    Log.LogError("找不到 StationComponent." + method + "，对应部分不会生效。");
                    return;
                }
                // The transpiler is looked up by method name on this class, so renaming
                // DroneTranspiler or ShipTranspiler requires changing these strings.
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(DockSpeedPlugin), transpiler));
            }
            catch (Exception ex)
            {
                // Exceptions from resolving or applying the patch, including any thrown while
                // running the transpiler, are logged and swallowed so plugin loading continues.
                Log.LogError("修补 StationComponent." + method + " 失败：" + ex);
            }
        }

        private static bool IsLdcR4(CodeInstruction ins, float value)
        {
            if (ins.opcode != OpCodes.Ldc_R4 || !(ins.operand is float)) return false;
            // The tolerance separates close literals: 0.0334 and 0.03335 differ by 5e-5, so each
            // constant matches only itself.
            return Math.Abs((float)ins.operand - value) < 1e-7f;
        }

        // ---------- 运输机 ----------

        private static IEnumerable<CodeInstruction> DroneTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            float mul = DroneMultiplier.Value;
            // The instructions are returned untouched when the multiplier is 1 or lower, which
            // makes a value of 1 equal to no patch.
            if (mul <= 1f) return code;

            // 匹配唯一一处 `Ldc_R4 0.016666668f; Ldloc_0; Mul`，在其后乘以倍率。
            // 匹配数不是 1 就整体放弃，避免乱 patch。
            var hits = new List<int>();
            // Each hit records the index of the Mul that ends the `step * local0` product.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (IsLdcR4(code[i], DRONE_STEP) && code[i + 1].opcode == OpCodes.Ldloc_0 && code[i + 2].opcode == OpCodes.Mul)
                    hits.Add(i + 2);
            }
            if (hits.Count != 1)
            {
                Log.LogWarning("运输机补丁：匹配数为 " + hits.Count + "（应为 1），为安全起见不修改。游戏版本可能已变化。");
                return code;
            }

            var result = new List<CodeInstruction>(code);
            // Inserting `Ldc_R4 mul; Mul` after that Mul scales the product on the stack, for
            // example 0.016666668 * x becomes 0.016666668 * x * 4, so those phases need about a
            // quarter of the ticks.
            result.Insert(hits[0] + 1, new CodeInstruction(OpCodes.Ldc_R4, mul));
            result.Insert(hits[0] + 2, new CodeInstruction(OpCodes.Mul));
            Log.LogInfo("运输机补丁已应用（x" + mul + "）。");
            return result;
        }

        // ---------- 运输船 ----------

        private static bool IsLocal(CodeInstruction ins, OpCode op, int index)
        {
            // This matches only the exact opcode given and only a LocalBuilder operand; shorthand
            // forms such as Stloc_0 never match.
            return ins.opcode == op && ins.operand is LocalBuilder lb && lb.LocalIndex == index;
        }

        private static bool IsLoadArgument(CodeInstruction ins, int argumentIndex)
        {
            // The index counts `this` as 0, so a long-form ParameterInfo operand matches when its
            // Position + 1 equals the index; raw byte, short or int operands are compared
            // directly.
            if (ins.opcode == OpCodes.Ldarg_0) return argumentIndex == 0;
            if (ins.opcode == OpCodes.Ldarg_1) return argumentIndex == 1;
            if (ins.opcode == OpCodes.Ldarg_2) return argumentIndex == 2;
            if (ins.opcode == OpCodes.Ldarg_3) return argumentIndex == 3;
            if (ins.opcode != OpCodes.Ldarg && ins.opcode != OpCodes.Ldarg_S) return false;
            if (ins.operand is ParameterInfo parameter) return parameter.Position + 1 == argumentIndex;
            if (ins.operand is byte b) return b == argumentIndex;
            if (ins.operand is short s) return s == argumentIndex;
            if (ins.operand is int i) return i == argumentIndex;
            return false;
        }

        private static bool IsLoadLocal(CodeInstruction ins, LocalBuilder local)
        {
            // Only Ldloc and Ldloc_S are recognised, and matching is by LocalIndex rather than by
            // reference.
            if (local == null || (ins.opcode != OpCodes.Ldloc && ins.opcode != OpCodes.Ldloc_S)) return false;
            return ins.operand is LocalBuilder lb && lb.LocalIndex == local.LocalIndex;
        }

        /// <summary>
        /// Called from the injected IL once per ship with its remote station element, otherGId,
        /// direction and itemCount. It returns true only when isCollector reads as boolean true;
        /// logging is a side effect only.
        /// </summary>
        private static bool ShouldBypassFlightMultiplier(object remoteStation, int otherGId, int direction, int itemCount)
        {
            bool collector = false;
            if (remoteStation != null && CollectorFlagField != null)
            {
                try
                {
                    object value = CollectorFlagField.GetValue(remoteStation);
                    // A null or non-bool value counts as not a collector.
                    collector = value is bool b && b;
                }
                catch (Exception ex)
                {
                    // A failed read leaves collector false and warns once per otherGId.
                    lock (LoggedCollectorRouteStates)
                    {
                        string key = "collector-field-error:" + otherGId;
                        if (LoggedCollectorRouteStates.Add(key))
                            Log.LogWarning("读取轨道采集器标记失败（otherGId=" + otherGId + "）：" + ex.Message);
                    }
                }
            }

            string stateKey = null;
            string stateMessage = null;
            bool stateWarning = false;
            if (collector)
            {
                // A negative direction is treated as returning and any other value as outbound, so
                // each collector station logs at most two info lines.
                string descriptor = direction < 0 ? "返航方向" : "前往目标站方向";
                stateKey = "collector:" + otherGId + ":" + (direction < 0 ? "return" : "outbound");
                stateMessage = "轨道采集器航线识别成功：otherGId=" + otherGId
                    + "，方向=" + direction + "（" + descriptor + "），itemCount=" + itemCount
                    + "；该航线当前运输船的 ShipFlightPhaseMultiplier 已豁免（有效倍率 x1）。";
            }
            else if (direction < 0 && itemCount > 0)
            {
                // A ship returning with cargo from a station not flagged as a collector warns once
                // per otherGId; this path still returns false.
                stateKey = "non-collector-loaded-return:" + otherGId;
                string typeName = remoteStation == null ? "null" : remoteStation.GetType().FullName;
                stateMessage = "返航候选未识别为轨道采集器：otherGId=" + otherGId + "，direction=" + direction
                    + "，itemCount=" + itemCount + "，目标站类型=" + typeName + "，isCollector=false。"
                    + "这表明当前游戏/其他模组中的站点标记与预期不同。";
                stateWarning = true;
            }

            if (stateKey != null)
            {
                lock (LoggedCollectorRouteStates)
                {
                    if (LoggedCollectorRouteStates.Add(stateKey))
                    {
                        if (stateWarning) Log.LogWarning(stateMessage);
                        else Log.LogInfo(stateMessage);
                    }
                }
            }
            return collector;
        }

        private static LocalBuilder StoredLocal(CodeInstruction ins)
        {
            // Shorthand stores such as Stloc_0 through Stloc_3 yield null, as does any operand
            // that is not a LocalBuilder.
            if (ins.opcode != OpCodes.Stloc && ins.opcode != OpCodes.Stloc_S) return null;
            return ins.operand as LocalBuilder;
        }

        /// <summary>
        /// Looks for `ldfld workShipDatas; &lt;index&gt;; ldelema ShipData; stloc &lt;ShipData&amp;
        /// local&gt;` and returns the index of the stloc. The loop starts at 2 because it inspects
        /// i - 2.
        /// </summary>
        private static int FindShipDataPointerStore(IList<CodeInstruction> code, out LocalBuilder shipDataRefLocal, out Type shipDataType)
        {
            shipDataRefLocal = null;
            shipDataType = null;
            int storeIndex = -1;
            for (int i = 2; i + 1 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldelema) continue;
                if (!(code[i].operand is Type elementType) || elementType.Name != "ShipData") continue;
                if (code[i - 2].opcode != OpCodes.Ldfld) continue;
                if (!(code[i - 2].operand is FieldInfo arrayField) || arrayField.Name != "workShipDatas") continue;
                LocalBuilder storedLocal = StoredLocal(code[i + 1]);
                if (storedLocal == null || !storedLocal.LocalType.IsByRef) continue;
                var pointedType = storedLocal.LocalType.GetElementType();
                if (pointedType == null || pointedType.Name != "ShipData") continue;
                // A second match makes the result ambiguous and returns -1, and the out values may
                // still hold the first match, so callers must check the index.
                if (storeIndex >= 0) return -1;
                storeIndex = i + 1;
                shipDataRefLocal = storedLocal;
                shipDataType = elementType;
            }
            return storeIndex;
        }

        /// <summary>
        /// The pad part and the flight part are validated and applied independently; either can be
        /// dropped while the other still goes in.
        /// </summary>
        private static IEnumerable<CodeInstruction> ShipTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            float pad = ShipMultiplier.Value;
            float flight = ShipFlightMultiplier.Value;
            bool padOn = pad > 1f;
            bool flightOn = flight > 1f;
            if (!padOn && !flightOn) return code;

            // ---------- 自动发现补丁点 ----------
            var padA = new List<int>();      // Ldc 0.03335f：起点停靠台
            var padB = new List<int>();      // Ldc 0.0334f ：终点停靠台
            var lift = new List<int>();      // 0.006f * x + 0.00001f：起降阶段
            // The recorded index is the Ldloc_S 8 that follows the store, i + 4, so the store
            // itself sits at index - 1.
            var factorStores = new List<int>(); // Mathf.Log(..) + 1 存入局部 10 后紧接 Ldloc_S 8 的位置
            for (int i = 0; i < code.Count; i++)
            {
                if (IsLdcR4(code[i], SHIP_PAD_A)) padA.Add(i);
                else if (IsLdcR4(code[i], SHIP_PAD_B)) padB.Add(i);
                // Records the Add index, so the multiplier is later appended to the whole `0.006 *
                // x + 0.00001` sum.
                if (i + 3 < code.Count
                    && IsLdcR4(code[i],   SHIP_LIFT_BASE) && code[i+1].opcode == OpCodes.Mul
                    && IsLdcR4(code[i+2], SHIP_LIFT_ADD)  && code[i+3].opcode == OpCodes.Add)
                    lift.Add(i + 3);
                if (code[i].opcode == OpCodes.Call && code[i].operand is MethodInfo method
                    && method.Name == "Log" && method.DeclaringType != null && method.DeclaringType.Name == "Mathf"
                    && i + 4 < code.Count
                    && IsLdcR4(code[i+1], 1f) && code[i+2].opcode == OpCodes.Add
                    && IsLocal(code[i+3], OpCodes.Stloc_S, 10) && IsLocal(code[i+4], OpCodes.Ldloc_S, 8))
                    factorStores.Add(i + 4);
            }

            // Counts must be exact: two of each pad literal and one lift expression.
            bool anchorOk = padA.Count == 2 && padB.Count == 2 && lift.Count == 1;
            bool flightOk = false;

            LocalBuilder factorLocal = null, accelLocal = null, shipDataRef = null;
            Type shipDataType = null;
            FieldInfo otherGIdField = null, directionField = null, itemCountField = null, isCollectorField = null;
            Type stationType = AccessTools.TypeByName("StationComponent");
            int shipStore = -1;
            int accelHits = 0;

            // The `> 0` check keeps `factorStores[0] - 1` a valid index.
            if (flightOn && factorStores.Count == 1 && factorStores[0] > 0)
            {
                // The instruction before the recorded index is the Stloc_S 10, so its operand is
                // the performance-factor local.
                factorLocal = code[factorStores[0] - 1].operand as LocalBuilder;
                if (factorLocal != null)
                {
                    // 加速度 = 参数3 * 0.12f * 性能系数，结果存入某个局部变量
                    for (int i = 0; i + 5 < code.Count; i++)
                    {
                        // Matches `arg3 * 0.12 * factor` followed by a store; exactly one such
                        // store is required, and its local becomes the acceleration that is
                        // rebuilt per ship.
                        if (IsLoadArgument(code[i], 3) && IsLdcR4(code[i + 1], SHIP_FLIGHT_ACCEL) && code[i + 2].opcode == OpCodes.Mul
                            && IsLoadLocal(code[i + 3], factorLocal) && code[i + 4].opcode == OpCodes.Mul)
                        {
                            LocalBuilder stored = StoredLocal(code[i + 5]);
                            if (stored != null)
                            {
                                accelHits++;
                                accelLocal = stored;
                            }
                        }
                    }
                }
                shipStore = FindShipDataPointerStore(code, out shipDataRef, out shipDataType);
                if (shipDataType != null)
                {
                    otherGIdField = AccessTools.Field(shipDataType, "otherGId");
                    directionField = AccessTools.Field(shipDataType, "direction");
                    itemCountField = AccessTools.Field(shipDataType, "itemCount");
                }
                if (stationType != null)
                    isCollectorField = AccessTools.Field(stationType, "isCollector");
                // Every piece of the injected IL must resolve, otherwise the flight part is
                // dropped and only the pad part can apply.
                flightOk = factorStores.Count == 1 && factorLocal != null && accelHits == 1 && accelLocal != null
                    && shipStore >= 0 && shipDataRef != null
                    && otherGIdField != null && directionField != null && itemCountField != null && isCollectorField != null
                    && generator != null;
            }

            if (padOn && !anchorOk)
            {
                Log.LogWarning("运输船进出塔补丁：匹配数异常（起点停靠台 " + padA.Count + "/2，终点停靠台 " + padB.Count + "/2，起降 " + lift.Count + "/1），这一部分不修改。游戏版本可能已变化。");
                padOn = false;
            }
            if (flightOn && !flightOk)
            {
                Log.LogWarning("运输船飞行段补丁：性能系数、加速度局部变量或 ShipData 字段的匹配结果异常，为安全起见不修改飞行段；请检查游戏版本是否变化。");
                flightOn = false;
            }
            if (!padOn && !flightOn) return code;

            var result = new List<CodeInstruction>(code);

            if (padOn)
            {
                // Copies keep the original labels and blocks and only swap the literal, for
                // example 0.03335 * 4 = 0.1334 per tick.
                foreach (int index in padA)
                    result[index] = new CodeInstruction(result[index]) { operand = SHIP_PAD_A * pad };
                foreach (int index in padB)
                    result[index] = new CodeInstruction(result[index]) { operand = SHIP_PAD_B * pad };
                // Appends `* pad` after the lift Add, giving (0.006 * x + 0.00001) * pad.
                result.Insert(lift[0] + 1, new CodeInstruction(OpCodes.Ldc_R4, pad));
                result.Insert(lift[0] + 2, new CodeInstruction(OpCodes.Mul));
                Log.LogInfo("运输船进出塔补丁已应用（x" + pad + "）。");
            }

            if (flightOn)
            {
                // 先保存原版性能系数，之后每艘运输船按航线重新计算系数与加速度
                LocalBuilder savedFactor = generator.DeclareLocal(typeof(float));
                // The save is inserted in front of this index so the game's factor is captured
                // right after it is stored.
                int saveIndex = factorStores[0];
                CodeInstruction original = result[saveIndex];
                var saveLoad = new CodeInstruction(OpCodes.Ldloc, factorLocal);
                // Labels and exception blocks move to the inserted load so that any jump to this
                // point still runs the save first.
                saveLoad.labels.AddRange(original.labels);
                saveLoad.blocks.AddRange(original.blocks);
                original.labels.Clear();
                original.blocks.Clear();
                result.Insert(saveIndex, saveLoad);
                // savedFactor keeps the unscaled factor; each ship rebuilds factorLocal from it,
                // so the flight multiplier never compounds across ships.
                result.Insert(saveIndex + 1, new CodeInstruction(OpCodes.Stloc, savedFactor));

                // Searched again because the inserted instructions shifted every index after them.
                int storeIndex = FindShipDataPointerStore(result, out shipDataRef, out shipDataType);
                if (storeIndex < 0)
                {
                    Log.LogWarning("运输船飞行段补丁：无法重新定位 ShipData 循环，取消飞行段修改。");
                    return result;
                }

                // Set before the IL runs so the helper can read the collector flag.
                CollectorFlagField = isCollectorField;
                Label applyLabel = generator.DefineLabel();
                Label recomputeLabel = generator.DefineLabel();
                MethodInfo bypassMethod = AccessTools.Method(typeof(DockSpeedPlugin), "ShouldBypassFlightMultiplier");
                if (bypassMethod == null)
                {
                    Log.LogWarning("运输船飞行段补丁：找不到轨道采集器判定辅助方法，取消飞行段修改。请检查源码版本。");
                    return code;
                }

                var applyStart = new CodeInstruction(OpCodes.Ldloc, savedFactor);
                applyStart.labels.Add(applyLabel);
                // Starts the acceleration rebuild by loading argument 3, mirroring the original
                // `arg3 * 0.12 * factor` expression.
                var recomputeStart = new CodeInstruction(OpCodes.Ldarg, (short)3);
                recomputeStart.labels.Add(recomputeLabel);

                // 参数 6 为远端站点数组；otherGId 越界或 <= 0 时按普通航线处理
                var inject = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldloc, shipDataRef),
                    new CodeInstruction(OpCodes.Ldfld, otherGIdField),
                    new CodeInstruction(OpCodes.Ldc_I4_0),
                    new CodeInstruction(OpCodes.Ble, applyLabel),
                    new CodeInstruction(OpCodes.Ldloc, shipDataRef),
                    new CodeInstruction(OpCodes.Ldfld, otherGIdField),
                    new CodeInstruction(OpCodes.Ldarg, (short)6),
                    new CodeInstruction(OpCodes.Ldlen),
                    new CodeInstruction(OpCodes.Conv_I4),
                    new CodeInstruction(OpCodes.Bge, applyLabel),
                    new CodeInstruction(OpCodes.Ldarg, (short)6),
                    new CodeInstruction(OpCodes.Ldloc, shipDataRef),
                    new CodeInstruction(OpCodes.Ldfld, otherGIdField),
                    new CodeInstruction(OpCodes.Ldelem_Ref),
                    new CodeInstruction(OpCodes.Ldloc, shipDataRef),
                    new CodeInstruction(OpCodes.Ldfld, otherGIdField),
                    new CodeInstruction(OpCodes.Ldloc, shipDataRef),
                    new CodeInstruction(OpCodes.Ldfld, directionField),
                    new CodeInstruction(OpCodes.Ldloc, shipDataRef),
                    new CodeInstruction(OpCodes.Ldfld, itemCountField),
                    new CodeInstruction(OpCodes.Call, bypassMethod),
                    new CodeInstruction(OpCodes.Brfalse, applyLabel),
                    // 豁免：恢复原版系数
                    new CodeInstruction(OpCodes.Ldloc, savedFactor),
                    new CodeInstruction(OpCodes.Stloc, factorLocal),
                    new CodeInstruction(OpCodes.Br, recomputeLabel),
                    // 普通航线：原版系数乘以飞行段倍率
                    applyStart,
                    new CodeInstruction(OpCodes.Ldc_R4, flight),
                    new CodeInstruction(OpCodes.Mul),
                    new CodeInstruction(OpCodes.Stloc, factorLocal),
                    // 重新计算加速度
                    recomputeStart,
                    new CodeInstruction(OpCodes.Ldc_R4, SHIP_FLIGHT_ACCEL),
                    new CodeInstruction(OpCodes.Mul),
                    new CodeInstruction(OpCodes.Ldloc, factorLocal),
                    new CodeInstruction(OpCodes.Mul),
                    new CodeInstruction(OpCodes.Stloc, accelLocal)
                };

                // The injected block runs each time a ship's ShipData reference is stored. If
                // otherGId is 0 or lower, or is at least the length of argument 6, it takes the
                // scaled path; otherwise it calls the helper on that array element. A bypass
                // restores the saved factor, and any other case sets factor = saved * flight, for
                // example 1.5 * 4 = 6. It then sets accel = arg3 * 0.12 * factor, which is arg3 *
                // 0.72 in that example.
                int insertAt = storeIndex + 1;
                // Labels move onto the first injected instruction so that branches aimed just
                // after the store also run the per-ship recompute.
                if (insertAt < result.Count && result[insertAt].labels.Count > 0)
                {
                    inject[0].labels.AddRange(result[insertAt].labels);
                    result[insertAt].labels.Clear();
                }
                result.InsertRange(insertAt, inject);
                Log.LogInfo("运输船飞行段补丁已应用（普通航线 x" + flight + "；轨道采集器关联航线往返均自动豁免；运行时识别状态将各记录一次）。");
            }

            // The patched list is returned with the pad part, the flight part or both applied.
            return result;
        }
    }
}
