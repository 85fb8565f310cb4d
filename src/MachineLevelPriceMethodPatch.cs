/*
 * Replaces RefineryScreen.LevelPrice for leveled, non-conveyor machines with
 * MachineLevels.PriceFor, which returns 0 once the machine is at the top level.
 */
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryScreen), "LevelPrice")]
    internal static class MachineLevelPriceMethodPatch
    {
        private static bool Prefix(Machine m, ref int __result)
        {
            if (m == null || m.kind == MachineKind.Conveyor
                || !MachineLevels.IsLeveled(m.kind)) return true;
            __result = MachineLevels.PriceFor(m.kind, m.level);
            return false;
        }
    }
}
