/*
 * Makes RefineryScreen.Levels report true for every kind MachineLevels treats as leveled. Null
 * machines and other kinds go to the original method.
 */
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryScreen), "Levels")]
    internal static class LevelsGatePatch
    {
        private static bool Prefix(Machine m, ref bool __result)
        {
            if (m == null || !MachineLevels.IsLeveled(m.kind)) return true;
            __result = true;
            return false;
        }
    }
}
