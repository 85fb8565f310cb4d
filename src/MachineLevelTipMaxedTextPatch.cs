/*
 * After ShowTip, replaces the tip card's next-level text with the top-level description, for
 * leveled machines already at MachineLevels.Max. Machines below the top keep the original text.
 */
using UnityEngine.UIElements;
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryScreen), "ShowTip")]
    internal static class MachineLevelTipMaxedTextPatch
    {
        private static void Postfix(RefineryScreen __instance, Machine m)
        {
            if (m == null || m.kind == MachineKind.Conveyor
                || !MachineLevels.IsLeveled(m.kind) || m.level < MachineLevels.Max) return;

            SafeExec.Run("Machine level tip maxed-text fixup", () =>
            {
                TipCardKit.Card card = RefineryReflection.GetTipCard(__instance);
                // The card is read by reflection, and it or its nextText may be absent; in that
                // case nothing changes.
                if (card?.nextText != null)
                    card.nextText.text = MachineLevels.TopDescFor(m.kind);
            });
        }
    }
}
