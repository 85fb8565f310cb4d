/*
 * Adds a level row to the socket popover after OpenSocket runs, for leveled machines other than
 * conveyors. The row shows the current level out of MachineLevels.Max, plus a button that buys
 * through the Upgrades card. The button's text, price and enabled state come from
 * State(CardKind.Upgrades), which MachineLevelStatePatch fills in for the screen's Selected
 * machine.
 */
using UnityEngine;
using UnityEngine.UIElements;
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryScreen), "OpenSocket")]
    internal static class MachineLevelPopoverPatch
    {
        private static void Postfix(RefineryScreen __instance, Machine m)
        {
            if (m == null || m.kind == MachineKind.Conveyor
                || !MachineLevels.IsLeveled(m.kind)) return;

            SafeExec.Run("Machine level popover build", () =>
            {
                VisualElement pop = __instance.Popover;
                if (pop == null) return;
                // State describes __instance.Selected, not the m passed to OpenSocket.
                RefineryScreen.CardState state = __instance.State(RefineryScreen.CardKind.Upgrades);

                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.marginTop = 12f;

                var level = new Label(Loc.F("station.refinery.lv_of", "LV {level} / {max}",
                    ("level", m.level), ("max", MachineLevels.Max)))
                {
                    pickingMode = PickingMode.Ignore,
                };
                level.style.marginRight = 16f;
                level.style.color = Color.white;
                row.Add(level);

                // Clicking goes through the screen's own Buy for Upgrades rather than changing the
                // level here. The price label shows a cost of 120 as "LEVEL UP · $120".
                var btn = new Button(() => __instance.Buy(RefineryScreen.CardKind.Upgrades))
                {
                    text = state.maxed
                        ? Loc.T("station.refinery.key_maxed", "MAXED")
                        : Loc.F("station.refinery.key_level_up_price", "LEVEL UP · {price}",
                            ("price", string.Format("${0:N0}", state.cost))),
                };
                // Disabled when maxed or when the player can't pay. MachineLevelStatePatch already
                // sets affordable to false at max.
                btn.SetEnabled(!state.maxed && state.affordable);
                row.Add(btn);

                pop.Add(row);
            });
        }
    }
}
