/*
 * Takes over RefineryLine.LevelUp for leveled machines below the top level, raising the level only
 * if the machine belongs to that line. Other cases fall through to the original method.
 */
using HarmonyLib;
using GraveyardOrbit;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryLine), "LevelUp")]
    internal static class MachineLevelUpPatch
    {
        private static bool Prefix(RefineryLine __instance, Machine m, ref bool __result)
        {
            if (m == null || !MachineLevels.IsLeveled(m.kind) || m.level >= MachineLevels.Max)
                return true;
            __result = RefineryReflection.TryLevelUp(__instance, m);
            return false;
        }
    }
}
