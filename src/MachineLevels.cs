/*
 * Holds the level tables for refinery machines. These are per-level firing rates for four kinds,
 * roll intervals for Lotto, level-up prices, and localized next-level and top-level descriptions.
 * Levels run from 1 to Max. Rate and interval lookups clamp out-of-range levels, while price
 * lookups return 0 outside levels 1 to Max-1. The patches call IsLeveled before using any table.
 */
using System.Collections.Generic;
using GraveyardOrbit;
using GraveyardOrbit.ColourRules;
using UnityEngine;

namespace GraveOverhaul
{
    internal static class MachineLevels
    {
        public const int Max = 3;

        /// <summary>
        /// Each array holds Max entries, indexed by level-1. Lotto has no entry here; its speed
        /// comes from LottoIntervals.
        /// </summary>
        private static readonly Dictionary<MachineKind, float[]> Rates = new Dictionary<MachineKind, float[]>
        {
            { MachineKind.Crusher,    new[] { 4f, 6f, 8f } },
            { MachineKind.Kickback,   new[] { 1f, 1.5f, 2f } },
            { MachineKind.Igniter,    new[] { 3f, 4.5f, 6f } },
            { MachineKind.Compliance, new[] { 2f, 3f, 4f } },
        };

        /// <summary>
        /// Lotto interval for levels 1 to 3, indexed by level-1. MachineTickRatePatch caps the
        /// Lotto timer at this value divided by the research multiplier.
        /// </summary>
        private static readonly float[] LottoIntervals = { 5f, 3.5f, 2.5f };

        /// <summary>
        /// The price to go from level n to n+1 sits at index n-1, so two entries cover 1→2 and 2→3.
        /// </summary>
        private static readonly Dictionary<MachineKind, int[]> Prices = new Dictionary<MachineKind, int[]>
        {
            { MachineKind.Crusher,    new[] { 120, 180 } },
            { MachineKind.Kickback,   new[] {  90, 140 } },
            { MachineKind.Igniter,    new[] {  72, 110 } },
            { MachineKind.Compliance, new[] { 120, 180 } },
            { MachineKind.Lotto,      new[] { 180, 260 } },
        };

        private static readonly Dictionary<MachineKind, (string key, string english)> NextDesc =
            new Dictionary<MachineKind, (string, string)>
        {
            { MachineKind.Crusher,    ("graveoverhaul.refinery.level_next_crusher",    "Splits rocks faster.") },
            { MachineKind.Kickback,   ("graveoverhaul.refinery.level_next_kickback",   "Kicks rocks around faster.") },
            { MachineKind.Igniter,    ("graveoverhaul.refinery.level_next_igniter",    "Ignites rocks faster.") },
            { MachineKind.Compliance, ("graveoverhaul.refinery.level_next_compliance", "Inspects rocks faster.") },
            { MachineKind.Lotto,      ("graveoverhaul.refinery.level_next_lotto",      "Rolls more often.") },
        };

        private static readonly Dictionary<MachineKind, (string key, string english)> TopDesc =
            new Dictionary<MachineKind, (string, string)>
        {
            { MachineKind.Crusher,    ("graveoverhaul.refinery.level_top_crusher",    "It splits as fast as it gets.") },
            { MachineKind.Kickback,   ("graveoverhaul.refinery.level_top_kickback",   "It kicks as fast as it gets.") },
            { MachineKind.Igniter,    ("graveoverhaul.refinery.level_top_igniter",    "It ignites as fast as it gets.") },
            { MachineKind.Compliance, ("graveoverhaul.refinery.level_top_compliance", "It inspects as fast as it gets.") },
            { MachineKind.Lotto,      ("graveoverhaul.refinery.level_top_lotto",      "It rolls as fast as it gets.") },
        };

        public static bool IsLeveled(MachineKind kind)
        {
            // Lotto counts as leveled even though it has no Rates entry. Conveyor is in neither
            // table, so it is never leveled.
            return Rates.ContainsKey(kind) || kind == MachineKind.Lotto;
        }

        public static float RateFor(MachineKind kind, int level)
        {
            // Example: level 0 clamps to 1 and uses index 0, and level 5 clamps to 3 and uses
            // index 2. A kind with no entry, such as Lotto, gets 0.
            int i = Mathf.Clamp(level, 1, Max) - 1;
            float[] rates;
            return Rates.TryGetValue(kind, out rates) ? rates[i] : 0f;
        }

        public static float LottoIntervalFor(int level)
        {
            return LottoIntervals[Mathf.Clamp(level, 1, Max) - 1];
        }

        public static int PriceFor(MachineKind kind, int currentLevel)
        {
            // At Max or above there is no next level, and level 0 or below is out of range, so
            // both yield 0. Example: an Igniter at level 2 costs 110.
            if (currentLevel < 1 || currentLevel >= Max) return 0;
            int[] p;
            return Prices.TryGetValue(kind, out p) ? p[currentLevel - 1] : 0;
        }

        public static string NextDescFor(MachineKind kind)
        {
            (string key, string english) d;
            // An unknown kind yields an empty string rather than a key.
            return NextDesc.TryGetValue(kind, out d) ? Loc.T(d.key, d.english) : "";
        }

        public static string TopDescFor(MachineKind kind)
        {
            (string key, string english) d;
            return TopDesc.TryGetValue(kind, out d) ? Loc.T(d.key, d.english) : "";
        }
    }
}
