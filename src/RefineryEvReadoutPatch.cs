/*
 * Adds an expected-pay readout next to the refinery's haul rate. The BuildPage postfix creates a
 * label in the haul-rate label's parent row and records it per screen in a weak table. The Refresh
 * postfix looks that label up and writes the expected pay multiplier and kept-up percentage, which
 * the board line computes from its pending ore shares. A screen with no recorded label is skipped.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using GraveyardOrbit.ColourRules;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveOverhaul
{
    internal static class RefineryEvReadoutPatch
    {
        /// <summary>
        /// Weak keys let a discarded screen and its label be collected without explicit removal.
        /// </summary>
        internal static readonly ConditionalWeakTable<RefineryScreen, Label> EvLabels =
            new ConditionalWeakTable<RefineryScreen, Label>();

        private static readonly FieldInfo HaulRateField =
            AccessTools.Field(typeof(RefineryScreen), "_haulRate");

        [HarmonyPatch(typeof(RefineryScreen), "BuildPage")]
        internal static class BuildPagePatch
        {
            private static void Postfix(RefineryScreen __instance)
            {
                SafeExec.Run("Refinery EV readout setup", () =>
                {
                    var rateRow = ((Label)HaulRateField.GetValue(__instance))?.parent;
                    if (rateRow == null) return;
                    var evLabel = new Label("") { pickingMode = PickingMode.Ignore };
                    evLabel.AddToClassList("rl-top__rate");
                    rateRow.Add(evLabel);
                    // Remove comes before Add because ConditionalWeakTable.Add throws when the key
                    // is already present, as it is when BuildPage runs again on the same screen.
                    EvLabels.Remove(__instance);
                    EvLabels.Add(__instance, evLabel);
                });
            }
        }

        [HarmonyPatch(typeof(RefineryScreen), "Refresh")]
        internal static class RefreshPatch
        {
            private static void Postfix(RefineryScreen __instance)
            {
                SafeExec.Run("Refinery EV readout refresh", () =>
                {
                    Label evLabel;
                    if (!EvLabels.TryGetValue(__instance, out evLabel)) return;
                    RefineryLine line = RefineryLine.Board;
                    if (line == null) return;

                    Dictionary<Colour, float> shares = line.SharesFromPending();
                    // The feed rate is the inverse of the feed interval, with the interval floored
                    // at 0.001, so a zero interval gives 1000 rather than infinity. Example: an
                    // interval of 0.5 gives a rate of 2.
                    float rate = 1f / Mathf.Max(0.001f, RefinerySim.FeedInterval(line.PendingTotal));
                    float ev = line.ExpectedPayPerOre(rate, shares);
                    float taken = line.ExpectedKeptUp(rate, shares);
                    // ev is shown with two decimals in Loc.Culture, and taken is shown as a
                    // rounded whole percent, so 0.836 shows as 84.
                    evLabel.text = Loc.F("graveoverhaul.refinery.ev_readout",
                        "EXPECTED ×{mult} · KEEPING {pct}%",
                        ("mult", ev.ToString("0.00", Loc.Culture)), ("pct", (taken * 100f).ToString("0")));
                });
            }
        }
    }
}
