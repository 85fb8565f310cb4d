/*
 * Harmony patches that take over the game's drone prices. Buy prices become fixed per role, and
 * the progress index is pinned to 0. Hauler Hold level prices are halved, and scrap and repair are
 * worked out from what the drone has cost in total. RepairPrice gets no drone argument, so the
 * CanRepair and Repair prefixes put their drone in the shared RepairContext field, the RepairPrice
 * postfix reads it, and finalizers restore it. BuildIdentity's call is rewritten to pass the drone
 * directly. ProbeLog prints the game's figures beside the expected ones so the two can be
 * compared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GraveyardOrbit;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(DroneEconomy), nameof(DroneEconomy.ProgressIndex))]
    internal static class DroneProgressIndexPatch
    {
        /// <summary>
        /// Returning false skips the original, so every ProgressIndex call yields 0 and level
        /// prices never scale with progress.
        /// </summary>
        private static bool Prefix(ref int __result)
        {
            __result = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(DroneEconomy), nameof(DroneEconomy.GrowMoney))]
    internal static class DroneGrowMoneyPatch
    {
        /// <summary>
        /// Rounds to the nearest multiple of the catalogue's price step, never below one step. With
        /// a step of 50, 1234 gives 24.68, which rounds to 25 and returns 1250, while 10 rounds to
        /// 0 and is raised to 50. Zero or negative input returns 0 before any division.
        /// </summary>
        private static bool Prefix(int baseMoney,
            ref int __result)
        {
            if (baseMoney <= 0)
            {
                __result = 0;
                return false;
            }
            int step = DroneCatalog.PriceRound;
            // Mathf.RoundToInt sends halves to the even integer, so 1250 with a step of 100
            // becomes 1200, not 1300.
            __result = Mathf.Max(step, Mathf.RoundToInt((float)baseMoney / step) * step);
            return false;
        }
    }

    [HarmonyPatch(typeof(DroneCatalog), nameof(DroneCatalog.BuyMoney))]
    internal static class DroneBuyMoneyPatch
    {
        /// <summary>
        /// Runs after the original and discards its value, so the role's fixed price from BuyFor
        /// always wins.
        /// </summary>
        private static void Postfix(DroneRole r, ref int __result)
        {
            __result = DroneEconomyPatch.BuyFor(r);
        }
    }

    [HarmonyPatch(typeof(DroneEconomy), nameof(DroneEconomy.LevelPrice))]
    internal static class DroneLevelPricePatch
    {
        private static void Postfix(DroneData d, DroneDial dial, ref DronePrice __result)
        {
            if (d == null)
                return;
            // Only the money part is adjusted, and the result is rebuilt only when it changed,
            // keeping the green, shard key and shard count from the game's price.
            int money = DroneEconomyPatch.AdjustLevelMoney(d.Role, dial, __result.Money);
            if (money != __result.Money)
                __result = new DronePrice(money, __result.Green, __result.ShardKey,
                    __result.Shards);
        }
    }

    [HarmonyPatch(typeof(DroneEconomy), nameof(DroneEconomy.CanRepair))]
    internal static class DroneCanRepairContextPatch
    {
        /// <summary>
        /// The previous context is saved in __state before the drone is set, so a nested CanRepair
        /// or Repair call puts back the outer drone instead of clearing it.
        /// </summary>
        private static void Prefix(DroneData d, out DroneData __state)
        {
            __state = DroneEconomyPatch.RepairContext;
            DroneEconomyPatch.RepairContext = d;
        }

        /// <summary>
        /// Finalizers run even when the original throws, so the context is restored in every case;
        /// returning the exception lets it propagate unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, DroneData __state)
        {
            DroneEconomyPatch.RepairContext = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DroneEconomy), nameof(DroneEconomy.Repair))]
    internal static class DroneRepairContextPatch
    {
        /// <summary>
        /// Same save-and-set as the CanRepair patch, covering the repair call itself.
        /// </summary>
        private static void Prefix(DroneData d, out DroneData __state)
        {
            __state = DroneEconomyPatch.RepairContext;
            DroneEconomyPatch.RepairContext = d;
        }

        private static Exception Finalizer(Exception __exception, DroneData __state)
        {
            DroneEconomyPatch.RepairContext = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DroneEconomy), nameof(DroneEconomy.RepairPrice))]
    internal static class DroneRepairPricePatch
    {
        /// <summary>
        /// With a drone in context the price becomes ExpectedRepair money with no green or shards.
        /// With none set, the game's own price is left as it was.
        /// </summary>
        private static void Postfix(ref DronePrice __result)
        {
            DroneData d = DroneEconomyPatch.RepairContext;
            if (d != null)
                __result = new DronePrice(DroneEconomyPatch.ExpectedRepair(d), 0, null, 0);
        }
    }

    [HarmonyPatch(typeof(GraveyardOrbit.UI.DroneBayScreen), "BuildIdentity")]
    internal static class DroneBayRepairLabelPatch
    {
        /// <summary>
        /// Replaces each parameterless RepairPrice call with a load of argument slot 1 followed by
        /// RepairPriceFor, which takes that argument as the drone, so the label does not depend on
        /// RepairContext.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo vanilla = AccessTools.Method(typeof(DroneEconomy), nameof(DroneEconomy.RepairPrice),
                Type.EmptyTypes);
            MethodInfo replacement = AccessTools.Method(typeof(DroneEconomyPatch),
                nameof(DroneEconomyPatch.RepairPriceFor));
            int replaced = 0;
            foreach (CodeInstruction inst in instructions)
            {
                if (inst.Calls(vanilla))
                {
                    var arg = new CodeInstruction(OpCodes.Ldarg_1);
                    // Labels and exception blocks move to the first new instruction, so jumps that
                    // targeted the old call still land at the start of the replacement.
                    arg.MoveLabelsFrom(inst);
                    arg.MoveBlocksFrom(inst);
                    yield return arg;
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                    replaced++;
                }
                else
                {
                    yield return inst;
                }
            }
            // Any count other than one means the method body no longer matches; the code is still
            // yielded, and only a warning is logged.
            if (replaced != 1)
                Plugin.Log.LogWarning(
                    "DroneEconomy: expected one RepairPrice() call in DroneBayScreen.BuildIdentity, "
                    + $"rewrote {replaced}; the repair label may show the wrong price.");
        }
    }

    [HarmonyPatch(typeof(DroneEconomy), nameof(DroneEconomy.ScrapValue))]
    internal static class DroneScrapValuePatch
    {
        /// <summary>
        /// Skips the original entirely; scrap is always ExpectedScrap, and a null drone gives 0.
        /// </summary>
        private static bool Prefix(DroneData d, ref int __result)
        {
            __result = DroneEconomyPatch.ExpectedScrap(d);
            return false;
        }
    }

    internal static class DroneEconomyPatch
    {
        public const int MinerBuy = 600;
        public const int HaulerBuy = 900;
        public const int SeekerBuy = 1200;

        /// <summary>
        /// All percentages are applied as (x * percent + 50) / 100, which rounds halves up in
        /// integer maths.
        /// </summary>
        public const int ScrapRefundPercent = 60;
        public const int RepairBuyPercent = 20;
        public const int RepairLevelPercent = 5;

        /// <summary>
        /// Used by AdjustLevelMoney only for the Hauler's Hold dial.
        /// </summary>
        public const int HaulerHoldPercent = 50;

        /// <summary>
        /// Drone whose repair is being priced, set by the repair prefixes and by ProbeLog; null
        /// means the game's repair price stands.
        /// </summary>
        internal static DroneData RepairContext;

        public static int BuyFor(DroneRole role)
        {
            // Any role other than Miner or Hauler falls through to the Seeker price.
            switch (role)
            {
                case DroneRole.Miner:  return MinerBuy;
                case DroneRole.Hauler: return HaulerBuy;
                default:               return SeekerBuy;
            }
        }

        public static int AdjustLevelMoney(DroneRole role, DroneDial dial, int money)
        {
            // Example: 75 becomes (3750 + 50) / 100 = 38.
            if (role == DroneRole.Hauler && dial == DroneDial.Hold)
                return (money * HaulerHoldPercent + 50) / 100;
            return money;
        }

        /// <summary>
        /// Price of raising a dial from currentLevel to the next level, read from the game's table
        /// at the patched progress of 0 and then given the Hauler Hold adjustment.
        /// </summary>
        public static int ExpectedLevel(DroneRole role, DroneDial dial, int currentLevel)
        {
            int progress = DroneEconomy.ProgressIndex();
            DronePrice p = DroneEconomy.LevelPriceAt(currentLevel, progress);
            return AdjustLevelMoney(role, dial, p.Money);
        }

        public static int TotalLevelSpend(DroneData d)
        {
            if (d == null)
                return 0;
            int spent = 0;
            // For each dial, sums the prices of every step from level 0 up to its current level. A
            // dial at level 2 adds the prices at levels 0 and 1.
            foreach (DroneDial dial in DroneCatalog.DialsOf(d.Role))
            {
                int n = d.Level(dial);
                for (int lv = 0; lv < n; lv++)
                    spent += ExpectedLevel(d.Role, dial, lv);
            }
            return spent;
        }

        public static int TotalSpent(DroneData d)
        {
            if (d == null)
                return 0;
            // Uses the game's BuyPrice for the role, not BuyFor directly.
            return DroneEconomy.BuyPrice(d.Role).Money + TotalLevelSpend(d);
        }

        public static int ExpectedScrap(DroneData d)
        {
            if (d == null)
                return 0;
            // Example: a bare Miner costing 600 scraps for (36000 + 50) / 100 = 360.
            return (TotalSpent(d) * ScrapRefundPercent + 50) / 100;
        }

        public static int ExpectedRepair(DroneData d)
        {
            if (d == null)
                return 0;
            // One rounding over both parts: a Hauler (900) with 1000 spent on levels gives (18000
            // + 5000 + 50) / 100 = 230.
            return (DroneEconomy.BuyPrice(d.Role).Money * RepairBuyPercent
                    + TotalLevelSpend(d) * RepairLevelPercent
                    + 50) / 100;
        }

        public static DronePrice RepairPriceFor(DroneData d)
        {
            // With no drone, the game's RepairPrice runs and goes through the RepairPrice postfix
            // with whatever RepairContext holds.
            if (d == null)
                return DroneEconomy.RepairPrice();
            return new DronePrice(ExpectedRepair(d), 0, null, 0);
        }

        /// <summary>
        /// Builds a throwaway drone from JSON for pricing. Every dial of the role gets the level
        /// given in levels, or 0 when absent.
        /// </summary>
        public static DroneData MakeProbeDrone(DroneRole role,
            IDictionary<DroneDial, int> levels = null)
        {
            var lv = new JObject();
            foreach (DroneDial dial in DroneCatalog.DialsOf(role))
            {
                int n = 0;
                int v;
                if (levels != null && levels.TryGetValue(dial, out v))
                    n = v;
                lv[DroneCatalog.DialKey(dial)] = n;
            }
            // Field names are the keys passed to DroneData's JObject constructor; the base spec
            // comes from the catalogue and the specs list is empty.
            var jd = new JObject
            {
                ["id"] = -1,
                ["name"] = "Probe",
                ["role"] = DroneCatalog.RoleKey(role),
                ["spec"] = DroneCatalog.SpecKey(DroneCatalog.BaseSpec(role)),
                ["specs"] = new JArray(),
                ["levels"] = lv,
                ["knockedOut"] = true,
            };
            // AccessTools finds the constructor whatever its access level.
            var ctor = AccessTools.Constructor(typeof(DroneData), new Type[] { typeof(JObject) });
            return (DroneData)ctor.Invoke(new object[] { jd });
        }

        /// <summary>
        /// For each role, logs a bare drone and one with every dial at level 2, pairing each game
        /// price with the value this class expects.
        /// </summary>
        public static void ProbeLog()
        {
            foreach (DroneRole role in DroneCatalog.Roles)
            {
                DroneData bare = MakeProbeDrone(role);
                var mid = new Dictionary<DroneDial, int>();
                foreach (DroneDial dial in DroneCatalog.DialsOf(role))
                    mid[dial] = 2;
                DroneData full = MakeProbeDrone(role, mid);

                Plugin.Log.LogInfo(
                    $"DroneEconomy probe {role}: buy={DroneEconomy.BuyPrice(role).Money} (want {BuyFor(role)})");
                foreach (DroneData d in new[] { bare, full })
                {
                    string lv = "";
                    foreach (DroneDial dial in DroneCatalog.DialsOf(role))
                    {
                        // LevelPrice here passes through the level price postfix, so the two
                        // figures differ only if the table or adjustment disagree.
                        lv += $" {DroneCatalog.DialKey(dial)}@{d.Level(dial)}"
                              + $"->{DroneEconomy.LevelPrice(d, dial).Money}"
                              + $"(want {ExpectedLevel(role, dial, d.Level(dial))})";
                    }
                    // RepairPrice takes no drone, so the context is set by hand. The finally block
                    // puts it back to null rather than to a previous value.
                    RepairContext = d;
                    int repair;
                    try
                    {
                        repair = DroneEconomy.RepairPrice().Money;
                    }
                    finally
                    {
                        RepairContext = null;
                    }
                    Plugin.Log.LogInfo(
                        $"  total={d.TotalLevel} spent={TotalSpent(d)}"
                        + $" scrap={DroneEconomy.ScrapValue(d)} (want {ExpectedScrap(d)})"
                        + $" repair={repair} (want {ExpectedRepair(d)})"
                        + $" levels:{lv}");
                }
            }
        }
    }
}
