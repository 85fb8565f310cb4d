/*
 * Reflection helpers over fields of RefineryLine and RefineryScreen, resolved once at class load.
 * They level a machine on a line and read the screen's two tip cards.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveOverhaul
{
    internal static class RefineryReflection
    {
        private static readonly FieldInfo MachinesField = AccessTools.Field(typeof(RefineryLine), "_machines");
        private static readonly FieldInfo XCardField = AccessTools.Field(typeof(RefineryScreen), "_xCard");
        private static readonly FieldInfo TipCardField = AccessTools.Field(typeof(RefineryScreen), "_tipCard");

        /// <summary>
        /// Raises the level by one only when the machine is in the line's _machines list. A missing
        /// list or a machine from another line returns false and leaves the level alone. The Max
        /// check is left to the caller, MachineLevelUpPatch.
        /// </summary>
        public static bool TryLevelUp(RefineryLine line, Machine m)
        {
            var list = MachinesField.GetValue(line) as List<Machine>;
            if (list == null || !list.Contains(m)) return false;
            m.level++;
            return true;
        }

        public static TipCardKit.Card GetXCard(RefineryScreen screen)
        {
            // Returns null when the field is empty or holds another type.
            return XCardField.GetValue(screen) as TipCardKit.Card;
        }

        public static TipCardKit.Card GetTipCard(RefineryScreen screen)
        {
            return TipCardField.GetValue(screen) as TipCardKit.Card;
        }
    }
}
