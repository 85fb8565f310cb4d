/*
 * Fixes the laser haul caps. The two LineRules cap getters are replaced so they return the
 * LaserCaps constants. CapOf is replaced so a rock's cap is the split or normal constant
 * multiplied by r.face. LaserCaps also keeps delegates to the getters for display code.
 * RefineryModDef is a research node whose name and description are looked up by keys built from
 * its id, with the English text passed in as fallback.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using GraveyardOrbit;

namespace GraveOverhaul
{
    internal static class LaserCaps
    {
        public const float Normal = 5f;
        public const float Split = 8.5f;

        /// <summary>
        /// Bound to the getter itself rather than the constant, so callers get whatever LaserCapX
        /// returns once the patches are in place.
        /// </summary>
        public static readonly Func<float> ReadNormal =
            AccessTools.MethodDelegate<Func<float>>(
                AccessTools.PropertyGetter(typeof(LineRules), "LaserCapX"));

        public static readonly Func<float> ReadSplit =
            AccessTools.MethodDelegate<Func<float>>(
                AccessTools.PropertyGetter(typeof(LineRules), "HalfCapX"));
    }

    [HarmonyPatch(typeof(LineRules), "LaserCapX", MethodType.Getter)]
    internal static class LaserCapPatch
    {
        private static bool Prefix(ref float __result)
        {
            __result = LaserCaps.Normal;
            // Returning false skips the original getter, so only the constant is returned.
            return false;
        }
    }

    [HarmonyPatch(typeof(LineRules), "HalfCapX", MethodType.Getter)]
    internal static class HalfCapPatch
    {
        private static bool Prefix(ref float __result)
        {
            __result = LaserCaps.Split;
            return false;
        }
    }

    [HarmonyPatch(typeof(LineRules), "CapOf")]
    internal static class CapOfPatch
    {
        private static bool Prefix(in RockState r, ref float __result)
        {
            // Example: a split rock with face 2 gets 8.5 × 2 = 17, and an unsplit one gets 5 × 2 =
            // 10.
            __result = (r.split ? LaserCaps.Split : LaserCaps.Normal) * r.face;
            return false;
        }
    }

    public sealed class RefineryModDef : IResearchNode
    {
        public string Id { get; }
        public MachineKind Kind { get; }
        public int Col { get; }
        public int Row { get; }
        public string[] Parents { get; }
        public Dictionary<string, int> Price { get; }
        public float Value { get; }

        private readonly string _nameKey;
        private readonly string _nameEnglish;
        private readonly string _descKey;
        private readonly string _descEnglish;

        internal RefineryModDef(string id, MachineKind kind, string name, string desc,
            int col, int row, string[] parents, Dictionary<string, int> price, float value)
        {
            Id = id;
            Kind = kind;
            Col = col;
            Row = row;
            // Null parents and price become empty collections, so callers can iterate them without
            // null checks.
            Parents = parents ?? new string[0];
            Price = price ?? new Dictionary<string, int>();
            Value = value;
            // Keys follow graveoverhaul.research.<id>.name and .desc. The name and desc arguments
            // serve only as English fallbacks.
            _nameKey = "graveoverhaul.research." + id + ".name";
            _nameEnglish = name;
            _descKey = "graveoverhaul.research." + id + ".desc";
            _descEnglish = desc;
        }

        /// <summary>
        /// Looked up on every read, so a language change shows up without rebuilding the node.
        /// </summary>
        public string Name { get { return Loc.T(_nameKey, _nameEnglish); } }
        public string Desc { get { return Loc.T(_descKey, _descEnglish); } }
    }
}
