/*
 * Applies machine levels and research multipliers to firing speed. The RateOf prefix returns the
 * level rate times RefineryResearchRate.Multiplier for leveled, non-Lotto kinds. The Tick postfix
 * pulls each machine that fired this tick to a next-ready time matching that rate. It also caps
 * Lotto's lottoT at the level interval divided by the multiplier.
 */
using HarmonyLib;
using GraveyardOrbit;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryLine), "RateOf")]
    internal static class MachineRateOfPatch
    {
        private static bool Prefix(Machine m, ref float __result)
        {
            if (m == null || m.kind == MachineKind.Conveyor
                || !MachineLevels.IsLeveled(m.kind)) return true;
            // Lotto has no rate table, so its rate is left to the original method and its speed is
            // handled in Tick.
            if (m.kind == MachineKind.Lotto) return true;

            __result = MachineLevels.RateFor(m.kind, m.level)
                     * RefineryResearchRate.Multiplier(m.kind);
            return false;
        }
    }

    [HarmonyPatch(typeof(RefinerySim), "Tick")]
    internal static class MachineTickRatePatch
    {
        private static void Postfix(RefinerySim __instance, float dt)
        {
            if (dt <= 0f) return;
            float clock = __instance.Clock;
            foreach (RefinerySim.MachineStat stat in __instance.Machines)
            {
                Machine m = stat.m;
                if (m == null || m.kind == MachineKind.Conveyor
                    || !MachineLevels.IsLeveled(m.kind)) continue;

                float mult = RefineryResearchRate.Multiplier(m.kind);
                // At level 1 with no research bonus, the original timing is kept untouched.
                if (m.level <= 1 && mult == 1f) continue;

                if (m.kind == MachineKind.Lotto)
                {
                    float interval = MachineLevels.LottoIntervalFor(m.level) / mult;
                    // Example: level 2 with multiplier 1.4 gives 3.5 / 1.4 = 2.5, so any lottoT
                    // above 2.5 is lowered to 2.5.
                    if (stat.lottoT > interval) stat.lottoT = interval;
                    continue;
                }
                // Only machines whose lastFire equals this tick's clock just fired; the rest keep
                // their schedule.
                if (stat.lastFire != clock) continue;

                float rate = MachineLevels.RateFor(m.kind, m.level) * mult;
                if (rate <= 0f) continue;
                // Example: a level-3 Crusher at rate 8 with multiplier 1 gets ready = lastFire +
                // 0.125.
                stat.ready = stat.lastFire + 1f / rate;
            }
        }
    }
}
