/*
 * Adds a RESEARCH key to the drone bay's header row each time the bay binds. The key opens the
 * drone research panel over the bay's root element and repaints the bay when the panel closes.
 * Hiding the bay closes the panel. While the panel is open, an Escape press each frame closes it
 * unless Escape was already taken, the handbook is showing or the pause menu is open. The bay's
 * and game root's private fields are read through reflection handles resolved once; if one is
 * missing, a warning is logged and the key or panel is simply not shown.
 */
using HarmonyLib;
using System.Reflection;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;
namespace GraveOverhaul
{
    internal static class DroneResearchButtonPatch
    {
        internal const string ButtonName = "go-drone-research-key";
        private const string DividerName = "go-drone-research-divider";
        private const float KeyWidth = 220f;
        private const float KeyHeight = 48f;
        /// <summary>
        /// Shared by every lookup failure, so only the first one in a session is logged.
        /// </summary>
        private static bool _warned;
        [HarmonyPatch(typeof(DroneBayScreen), "BindInto")]
        internal static class BindIntoPatch
        {
            private static void Postfix(DroneBayScreen __instance)
            {
                SafeExec.Run("Drone Research button setup", () => AddButton(__instance));
            }
        }
        [HarmonyPatch(typeof(DroneBayScreen), "Hide")]
        internal static class HidePatch
        {
            private static void Postfix()
            {
                SafeExec.Run("Drone Research close on hide", DroneResearchPanel.CloseIfOpen);
            }
        }
        [HarmonyPatch(typeof(GameRoot), "Update")]
        internal static class EscapePatch
        {
            private static void Prefix(GameRoot __instance)
            {
                // Returns before building the closure, so frames with the panel closed do no
                // escape work at all.
                if (!DroneResearchPanel.IsOpen) return;
                SafeExec.Run("Drone Research escape", () =>
                {
                    if (!In.KeyDown(KeyCode.Escape)) return;
                    // The checks run in order and stop at the first match, so the panel closes
                    // only when nothing else has a claim on this Escape press.
                    if (In.BackClaimed) return;
                    if (Handbook.Showing) return;
                    if (PauseOpen(__instance)) return;
                    // Escape is taken before the panel closes, so later handlers in the same frame
                    // don't react to the same press.
                    In.ClaimBack();
                    DroneResearchPanel.CloseIfOpen();
                });
            }
        }
        private static bool PauseOpen(GameRoot root)
        {
            var pause = PauseField?.GetValue(root) as PauseMenu;
            // The second test uses Unity's object truth check, so a destroyed pause menu counts as
            // closed just like a missing field or a null value.
            return pause != null && pause && pause.IsOpen;
        }
        private static void AddButton(DroneBayScreen screen)
        {
            // Rebinding the bay closes any panel left from the previous binding before the row is
            // checked.
            DroneResearchPanel.CloseIfOpen();
            var msg = MsgField?.GetValue(screen) as Label;
            if (msg == null || msg.parent == null)
            {
                WarnOnce("DroneBayScreen._msg (or its header row) not found; the Research key is not shown.");
                return;
            }
            var row = msg.parent;
            // The key already exists from an earlier bind, so nothing is added; the divider is
            // skipped with it because it is added only after this check.
            if (row.Q<VisualElement>(ButtonName) != null) return;

            var divider = new VisualElement { name = DividerName, pickingMode = PickingMode.Ignore };
            divider.style.width = 1;
            divider.style.height = 30;
            divider.style.marginLeft = 26;
            divider.style.marginRight = 26;
            divider.style.backgroundColor = Color.Lerp(MetaUi.Orange, Color.black, 0.6f);
            row.Add(divider);
            // Declared before assignment so the click handler can capture it and find the key's
            // Button at click time, to hand back focus when the panel closes.
            VisualElement key = null;
            key = MetaUi.Key(Loc.T("graveoverhaul.drone_research.ui.button", "RESEARCH"), () => SafeExec.Run("Drone Research open", () =>
            {
                // Clicks are ignored while the bay has text input in progress.
                if (screen.IsTyping) return;
                var sr = RootField?.GetValue(screen) as VisualElement;
                if (sr == null)
                {
                    WarnOnce("DroneBayScreen._root not found; the Research panel can't open.");
                    return;
                }
                DroneResearchPanel.Open(sr, key?.Q<Button>(), () => SafeExec.Run("Drone Research bay repaint", () =>
                {
                    // Runs when the panel closes; the bay is redrawn only if it is still open by
                    // then.
                    if (screen != null && screen.IsOpen) screen.Refresh();
                }));
            }), width: KeyWidth);
            key.name = ButtonName;
            key.style.height = KeyHeight;
            var btn = key.Q<Button>();
            if (btn != null)
            {
                btn.style.paddingTop = 0;
                btn.style.paddingBottom = 0;
                // The inner button loses its vertical padding and fills the key's fixed 48-unit
                // height.
                btn.style.height = Length.Percent(100);
                btn.AddToClassList("sfx-swipe");
            }
            row.Add(key);
        }
        private static void WarnOnce(string message)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Drone Research: " + message);
        }
        /// <summary>
        /// Resolved once at type load; a null handle makes the matching lookup yield null, which
        /// the callers above treat as not found.
        /// </summary>
        private static readonly FieldInfo MsgField = AccessTools.Field(typeof(DroneBayScreen), "_msg");
        private static readonly FieldInfo RootField = AccessTools.Field(typeof(DroneBayScreen), "_root");
        private static readonly FieldInfo PauseField = AccessTools.Field(typeof(GameRoot), "_pause");
    }
}
