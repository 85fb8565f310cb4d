/*
 * Overwrites the Upgrades card state for the selected leveled machine after the original State
 * runs. Progress, description, cost, maxed and affordable all come from MachineLevels and the
 * player's money.
 */
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryScreen), "State")]
    internal static class MachineLevelStatePatch
    {
        private static void Postfix(RefineryScreen __instance,
            RefineryScreen.CardKind kind,
            ref RefineryScreen.CardState __result)
        {
            if (kind != RefineryScreen.CardKind.Upgrades) return;

            Machine m = __instance.Selected;
            if (m == null || m.kind == MachineKind.Conveyor
                || !MachineLevels.IsLeveled(m.kind)) return;

            bool top = m.level >= MachineLevels.Max;
            int price = top ? 0 : MachineLevels.PriceFor(m.kind, m.level);
            // With no GameState, money counts as 0, so any nonzero price is unaffordable.
            int money = GameState.I != null ? GameState.I.Money : 0;

            __result.progress = Loc.F("station.refinery.level_of", "LEVEL {level} / {max}",
                ("level", m.level), ("max", MachineLevels.Max));
            __result.desc = top
                ? MachineLevels.TopDescFor(m.kind)
                : MachineLevels.NextDescFor(m.kind);
            __result.cost = price;
            __result.maxed = top;
            // Example: a level-1 Crusher costs 120. With 100 money affordable is false, and with
            // 120 it is true.
            __result.affordable = !top && money >= price;
        }
    }
}
