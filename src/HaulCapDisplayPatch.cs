/*
 * Rewrites the Crews card text on the refinery screen so the per-rock cap shown to the player
 * comes from LineRules.LaserCapX. One postfix replaces the whole part description string. The
 * other edits the pays row of the part tooltip in place, after ShowPartTip has built it. Both read
 * the cap through LaserCaps.ReadNormal, which calls the game's getter, and round it to whole
 * dollars.
 */
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using GraveyardOrbit.ColourRules;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefineryScreen), "PartDesc")]
    internal static class PartDescCapPatch
    {
        private static void Postfix(RefineryScreen.CardKind kind, Colour colour, ref string __result)
        {
            if (kind != RefineryScreen.CardKind.Crews) return;
            string color = RefineryPalette.Name(colour).ToLowerInvariant();
            // The float cap is rounded for display, so a cap of 5f prints as 5 in the "${cap}"
            // placeholder.
            int cap = Mathf.RoundToInt(LaserCaps.ReadNormal());
            __result = Loc.F("station.refinery.desc_laser",
                "Only fires at {color} rocks passing under it. Every hit adds $1, up to ${cap} a rock. Buy more or upgrade to keep up with the pace.",
                ("color", color), ("cap", cap));
        }
    }

    [HarmonyPatch(typeof(RefineryScreen), "ShowPartTip")]
    internal static class ShowPartTipCapPatch
    {
        private static readonly FieldInfo PtipRowsField =
            AccessTools.Field(typeof(RefineryScreen), "_ptipRows");

        /// <summary>
        /// The pays row is taken to be the second child of _ptipRows. If the tooltip has fewer
        /// children, or that child is not a Label, the fixup does nothing.
        /// </summary>
        private const int PaysRowIndex = 1;

        private static void Postfix(RefineryScreen __instance, RefineryScreen.CardKind kind)
        {
            if (kind != RefineryScreen.CardKind.Crews) return;
            SafeExec.Run("Refinery PAYS-row cap fixup", () =>
            {
                var rows = (VisualElement)PtipRowsField.GetValue(__instance);
                if (rows == null || rows.childCount <= PaysRowIndex
                    || !(rows[PaysRowIndex] is Label pays)) return;

                int cap = Mathf.RoundToInt(LaserCaps.ReadNormal());
                string rate = Loc.F("station.refinery.pays_laser", "+$1 A HIT, UP TO ${cap}",
                    ("cap", cap));
                string label = Loc.T("station.refinery.row_pays", "PAYS");
                // Title-cases the localized label and lowercases the rate. For example, "PAYS" and
                // "+$1 A HIT, UP TO $5" become "Pays: +$1 a hit, up to $5".
                pays.text = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(label.ToLowerInvariant())
                    + ": " + rate.ToLowerInvariant();
            });
        }
    }
}
