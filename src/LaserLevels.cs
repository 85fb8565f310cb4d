/*
 * Raises the laser cannon's level cap to seven and replaces its rate and price tables. It also
 * patches the refinery screen's level card, tip card and socket popover so they show the new cap,
 * cost and pips. Levels one and two, and the cap itself, fall through to the game's own level-up.
 * Levels three to six go through RefineryReflection.TryLevelUp instead. The screen patches run
 * after the game's own UI code and overwrite only the laser fields.
 */
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;
namespace GraveOverhaul
{
    internal static class LaserLevels
    {
        public const int Max = 7;
        public static float RateFor(int level)
        {
            // Linear in the clamped level: level 1 gives 1.5 and level 7 gives 10.5. A level of 0
            // or below reads as 1, and one above 7 reads as 7.
            return 1.5f * Mathf.Clamp(level, 1, Max);
        }
        public static int PriceFor(int currentLevel)
        {
            // Price to go from currentLevel to the next level: below 3 costs 60, then 150, 250 and
            // 400 for levels 3 to 5, and 600 for level 6 and above.
            switch (currentLevel)
            {
                case 3: return 150;
                case 4: return 250;
                case 5: return 400;
                default: return currentLevel >= 3 ? 600 : 60;
            }
        }
    }
    [HarmonyPatch(typeof(RefineryScreen), nameof(RefineryScreen.MaxLevel))]
    internal static class MaxLevelPatch
    {
        private static bool Prefix(Machine m, ref int __result)
        {
            if (m.kind != MachineKind.Cannon) return true;
            __result = LaserLevels.Max;
            return false;
        }
    }
    [HarmonyPatch(typeof(RefineryLine), nameof(RefineryLine.LevelUp))]
    internal static class LaserLevelCapPatch
    {
        private static bool Prefix(RefineryLine __instance, Machine m, ref bool __result)
        {
            if (m == null || m.kind != MachineKind.Cannon) return true;
            // Levels below 3 and at or above the cap go to the original LevelUp; only levels 3 to
            // 6 take the reflection path.
            if (m.level < 3 || m.level >= LaserLevels.Max) return true;
            __result = RefineryReflection.TryLevelUp(__instance, m);
            return false;
        }
    }
    [HarmonyPatch(typeof(RefineryLine), nameof(RefineryLine.LaserRate))]
    internal static class LaserRatePatch
    {
        private static bool Prefix(int level, ref float __result)
        {
            // Takes only a level, so it replaces the rate for every caller of LaserRate, including
            // the doubled rate in LaserDoubleShotRatePatch.
            __result = LaserLevels.RateFor(level);
            return false;
        }
    }
    [HarmonyPatch(typeof(RefineryLine), nameof(RefineryLine.LaserLevelPrice))]
    internal static class LaserLevelPricePatch
    {
        private static bool Prefix(Machine m, ref int __result)
        {
            // Every call is answered from the laser price table, whatever the machine's kind.
            __result = LaserLevels.PriceFor(m.level);
            return false;
        }
    }
    [HarmonyPatch(typeof(RefineryScreen), nameof(RefineryScreen.State))]
    internal static class LaserLevelStatePatch
    {
        private static void Postfix(RefineryScreen __instance, RefineryScreen.CardKind kind, ref RefineryScreen.CardState __result)
        {
            if (kind != RefineryScreen.CardKind.Level) return;
            var sel = __instance.Selected;
            if (sel == null || sel.kind != MachineKind.Cannon) return;
            // At the cap the card shows cost 0, is marked maxed and is never affordable.
            bool topped = sel.level >= LaserLevels.Max;
            int cost = topped ? 0 : LaserLevels.PriceFor(sel.level);
            int money = GameState.I != null ? GameState.I.Money : 0;
            __result.progress = Loc.F("station.refinery.level_of", "LEVEL {level} / {max}",
                ("level", sel.level), ("max", LaserLevels.Max));
            __result.desc = topped
                ? Loc.T("station.refinery.tip_top_laser", "It is as fast as it gets.")
                : Loc.F("graveoverhaul.refinery.level_laser_faster", "Works ×{mult} as fast.",
                    ("mult", sel.level + 1));
            __result.cost = cost;
            __result.maxed = topped;
            __result.affordable = !topped && money >= cost;
        }
    }
    [HarmonyPatch(typeof(RefineryScreen), "ShowTip")]
    internal static class LaserLevelTipPatch
    {
        private static readonly System.Reflection.FieldInfo UpFillField =
            AccessTools.Field(typeof(RefineryScreen), "_upFill");
        private static void Postfix(RefineryScreen __instance, Machine m)
        {
            if (m == null || m.kind != MachineKind.Cannon) return;
            SafeExec.Run("Laser level tip fixup", () =>
            {
                var c = RefineryReflection.GetTipCard(__instance);
                if (c == null || c.lv == null || c.pips == null) return;
                c.lv.text = Loc.F("station.refinery.lv_of", "LV {level} / {max}", ("level", m.level), ("max", LaserLevels.Max));
                c.pips.Count = LaserLevels.Max;
                c.pips.Filled = m.level;
                // Below level 3 or at the cap, the game's own next-level rows stay as drawn; only
                // levels 3 to 6 get rewritten, the same range LaserLevelCapPatch handles.
                if (m.level < 3 || m.level >= LaserLevels.Max) return;
                int cost = LaserLevels.PriceFor(m.level);
                int money = GameState.I != null ? GameState.I.Money : 0;
                bool afford = money >= cost;
                c.nextHead.text = Loc.F("station.refinery.tip_next_lv", "NEXT · LV {level}", ("level", m.level + 1));
                c.nextHead.style.color = TipCardKit.Green;
                c.nextText.text = Loc.F("graveoverhaul.refinery.level_laser_faster", "Works ×{mult} as fast.", ("mult", m.level + 1));
                bool pad = PadNav.Active;
                // The hold prompt follows the active input, either the pad's A button or the left
                // mouse button.
                string holdKey = pad ? "button_a" : "kbm_mouse_left";
                string holdWord = pad
                    ? Loc.F("station.refinery.btn_hold_button", "HOLD {button}", ("button", PadNav.Word("button_a")))
                    : Loc.T("station.refinery.btn_hold_left", "HOLD LEFT CLICK");
                // When money is short, the hold word is wrapped in the not-enough-money text and
                // the row is drawn as unaffordable.
                string holdText = afford ? holdWord : Loc.F("station.refinery.row_short_money", "{button} · NOT ENOUGH MONEY", ("button", holdWord));
                TipCardKit.FillRow(c.rows[0], holdKey, Loc.T("station.refinery.row_level_up", "Level up"), holdText,
                    "$" + cost.ToString("N0", Loc.Culture), TipCardKit.Green, afford);
                var upFill = UpFillField.GetValue(__instance) as VisualElement;
                // The hold-to-fill element's container is hidden while the upgrade can't be paid
                // for.
                if (upFill != null) upFill.parent.style.display = afford ? DisplayStyle.Flex : DisplayStyle.None;
            });
        }
    }
    [HarmonyPatch(typeof(RefineryScreen), nameof(RefineryScreen.OpenSocket))]
    internal static class LaserLevelPopoverPatch
    {
        private static void Postfix(RefineryScreen __instance, Machine m)
        {
            if (m == null || m.kind != MachineKind.Cannon) return;
            SafeExec.Run("Laser level popover fixup", () =>
            {
                var popover = __instance.Popover;
                // No popover or no pips lane means the popover is left as the game drew it.
                var pips = popover?.Q<PipLane>("pop-pips");
                if (pips == null) return;
                pips.Count = LaserLevels.Max;
                pips.Filled = m.level;
                // The first label under the pips' parent is taken as the level header.
                var head = pips.parent?.Q<Label>();
                if (head != null) head.text = Loc.F("station.refinery.lv_of", "LV {level} / {max}", ("level", m.level), ("max", LaserLevels.Max));
            });
        }
    }
}
