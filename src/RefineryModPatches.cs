/*
 * Harmony patches and helpers that hook the refinery into the research system and a larger tier
 * list. The lane rules LaserAdd and PressBonus gain the values of owned nodes, read through
 * RefineryModState. RefineryResearchRate gives a multiplier per machine kind from the same owned
 * nodes. RefineryResearchTree feeds the shared ResearchPanel through RefineryModCatalog and
 * RefineryModState, and the station screen gets a button that opens it. A GameConfig.Load postfix
 * appends one entry to RefineryLine.Tiers, and the model card, the expansion card and CanExpand
 * then all count against RefineryLine.Tiers.Length, so the extra tier shows up and can be reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveOverhaul
{
    /// <summary>
    /// Replaces LineRules.Rebate: a rock qualifies only when it is not an ingot, gem, jackpot, kicked or split rock
    /// and its value has not climbed above the line.
    /// </summary>
    [HarmonyPatch(typeof(LineRules), nameof(LineRules.Rebate))]
    internal static class RebateRuleFixPatch
    {
        /// <summary>
        /// Returning false skips the original Rebate, so __result alone decides. The 1.001 bound
        /// lets a rock at value 1.0005 through but not one at 1.002.
        /// </summary>
        private static bool Prefix(in RockState r, ref bool __result)
        {
            __result = !r.ingot && !r.gem && !r.jackpot && !r.kicked && !r.split && r.value <= 1.001f;
            return false;
        }
    }
    /// <summary>
    /// Puts a Research button on the refinery report panel and ties the panel's lifetime to that
    /// screen. The nested patches add the button when the page is built, close the panel when the
    /// screen hides, and let ESC close it.
    /// </summary>
    internal static class RefineryResearchButtonPatch
    {
        internal const string ButtonName = "go-research-key";
        /// <summary>
        /// One flag is shared by both warnings, so only the first failure of either kind is logged,
        /// once per session.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// These are private fields read by reflection. AccessTools.Field gives null if a field is
        /// missing, and the ?. calls below turn that into a warning instead of an exception.
        /// </summary>
        private static readonly FieldInfo ReportField = AccessTools.Field(typeof(RefineryScreen), "_report");
        private static readonly FieldInfo RootField = AccessTools.Field(typeof(RefineryScreen), "_root");
        private static readonly FieldInfo PauseField = AccessTools.Field(typeof(GameRoot), "_pause");

        private static bool PauseOpen(GameRoot root)
        {
            // After the type test, the explicit != null goes through Unity's overloaded
            // comparison, so a destroyed pause menu counts as closed.
            return PauseField?.GetValue(root) is PauseMenu p && p != null && p.IsOpen;
        }

        /// <summary>
        /// Adds the Research button to the station's report panel once; pressing it opens the Research panel over
        /// the station screen.
        /// </summary>
        private static void AddButton(RefineryScreen screen)
        {
            if (!(ReportField?.GetValue(screen) is VisualElement report))
            {
                WarnOnce("RefineryScreen._report not found; the Research button is not shown.");
                return;
            }
            if (report.Q(ButtonName) != null)
            {
                return;
            }

            // The variable is declared before the lambda so the click handler can capture it. The
            // handler only runs after the assignment below, so it passes the real button as the
            // element that gets focus back when the panel closes.
            VisualElement key = null;
            key = MetaUi.Key(Loc.T("graveoverhaul.research.ui.button", "RESEARCH"), () =>
            {
                SafeExec.Run("Refinery Research open", () =>
                {
                    if (!(RootField?.GetValue(screen) is VisualElement root))
                    {
                        WarnOnce("RefineryScreen._root not found; the Research panel can't open.");
                        return;
                    }
                    // _root is looked up on each click, not when the button is built, so the panel
                    // opens over whatever root the screen has at that moment.
                    RefineryResearchPanel.Open(root, key?.Q<Button>());
                });
            }, 404f);
            key.name = ButtonName;
            key.style.marginTop = 16f;
            key.Q<Button>()?.AddToClassList("sfx-swipe");
            report.Add(key);
        }

        private static void WarnOnce(string message)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            Plugin.Log.LogWarning("Refinery Research: " + message);
        }

        // ── Lifecycle ──────────────────────────────────────────────────────────
        [HarmonyPatch(typeof(RefineryScreen), "BuildPage")]
        internal static class BuildPagePatch
        {
            private static void Postfix(RefineryScreen __instance)
            {
                SafeExec.Run("Refinery Research button setup", () =>
                {
                    AddButton(__instance);
                });
            }
        }

        [HarmonyPatch(typeof(RefineryScreen), nameof(RefineryScreen.Hide))]
        internal static class HidePatch
        {
            private static void Postfix()
            {
                // Closing on Hide means the research panel never outlives the station screen it
                // was opened over.
                SafeExec.Run("Refinery Research close on hide", RefineryResearchPanel.CloseIfOpen);
            }
        }
        // ESC closes the open panel first, unless back was already claimed or the handbook or pause menu is showing.
        [HarmonyPatch(typeof(GameRoot), "Update")]
        internal static class EscapePatch
        {
            /// <summary>
            /// This runs before every GameRoot.Update. The IsOpen check returns at once on the
            /// usual frames when the panel is closed, so no key is read on those frames.
            /// </summary>
            private static void Prefix(GameRoot __instance)
            {
                if (!RefineryResearchPanel.IsOpen)
                {
                    return;
                }
                SafeExec.Run("Refinery Research escape", () =>
                {
                    // ESC is left alone if something else already claimed back or if the handbook
                    // or pause menu is showing, so only one layer closes per key press.
                    if (!In.KeyDown(KeyCode.Escape) || In.BackClaimed || Handbook.Showing || PauseOpen(__instance))
                    {
                        return;
                    }
                    // The claim is made before the original Update runs, so anything later that
                    // checks In.BackClaimed sees back as already used this frame.
                    In.ClaimBack();
                    RefineryResearchPanel.CloseIfOpen();
                });
            }
        }
    }
    /// <summary>
    /// LASER FOCUS / IGNITER HEAT. Adds the owned Laser Focus nodes' values, and Igniter Heat's for tagged rocks,
    /// on top of LineRules.LaserAdd.
    /// </summary>
    [HarmonyPatch(typeof(LineRules), nameof(LineRules.LaserAdd))]
    internal static class ResearchLaserAddPatch
    {
        private static void Postfix(in RockState r, ref float __result)
        {
            float add = 0f;
            if (RefineryModState.IsOwned(RefineryModCatalog.LaserFocus1))
                add += RefineryModCatalog.Get(RefineryModCatalog.LaserFocus1).Value;
            if (RefineryModState.IsOwned(RefineryModCatalog.LaserFocus2))
                add += RefineryModCatalog.Get(RefineryModCatalog.LaserFocus2).Value;
            if (r.tagged && RefineryModState.IsOwned(RefineryModCatalog.IgniterHeat1))
                add += RefineryModCatalog.Get(RefineryModCatalog.IgniterHeat1).Value;
            // If no node is owned, the original result passes through untouched and CapOf is never
            // called.
            if (add <= 0f)
                return;
            // Never push the rock past its cap, and never take away what LaserAdd already gave.
            float cap = LineRules.CapOf(in r);
            // Take value 0.5, cap 1.0, an original result of 0.2, and both Focus nodes owned (add
            // 0.3): min(0.5, 0.5)=0.5, then max(0.2, 0.5)=0.5. With value 0.9 instead: min(0.5,
            // 0.1)=0.1, and max keeps the original 0.2.
            __result = Mathf.Max(__result, Mathf.Min(__result + add, cap - r.value));
        }
    }
    /// <summary>
    /// CRUSHER / REBATE / COMPLIANCE / LOTTO. The rate multiplier for a machine kind: 1 plus every owned node's
    /// value for the rate machines, 1 for every other kind.
    /// </summary>
    internal static class RefineryResearchRate
    {
        /// <summary>1 + every owned multiplier-type node for this kind; never less than 1.</summary>
        public static float Multiplier(MachineKind kind)
        {
            // Laser, Press and Tagger nodes act through their own patches, not through a
            // multiplier, so those kinds get a neutral 1.
            if (!RefineryModCatalog.IsRateKind(kind))
            {
                return 1f;
            }
            float m = 1f;
            // With both Crusher nodes owned this gives 1 + 0.10 + 0.12 = 1.22. With only the first
            // it gives 1.10.
            foreach (RefineryModDef def in RefineryModCatalog.For(kind))
            {
                if (RefineryModState.IsOwned(def.Id)) m += def.Value;
            }
            return m;
        }
    }

    /// <summary>
    /// BRICK PRESS. Adds each owned Brick Press node's value to RefineryLine.PressBonus.
    /// </summary>
    [HarmonyPatch(typeof(RefineryLine), nameof(RefineryLine.PressBonus))]
    internal static class ResearchPressBonusPatch
    {
        private static void Postfix(ref float __result)
        {
            // Each tier adds to the original result on its own. Both owned add 0.15 + 0.22 = 0.37,
            // and nothing owned leaves the original value.
            if (RefineryModState.IsOwned(RefineryModCatalog.PressTemper1))
                __result += RefineryModCatalog.Get(RefineryModCatalog.PressTemper1).Value;
            if (RefineryModState.IsOwned(RefineryModCatalog.PressTemper2))
                __result += RefineryModCatalog.Get(RefineryModCatalog.PressTemper2).Value;
        }
    }
    /// <summary>
    /// The one place the tree panel is reached from: opens, queries and closes the shared research panel for the
    /// refinery tree.
    /// </summary>
    internal static class RefineryResearchPanel
    {
        /// <summary>
        /// ResearchPanel is shared, so the question is whether it is open for this tree in
        /// particular, not whether any tree is showing.
        /// </summary>
        public static bool IsOpen => ResearchPanel.IsOpenFor(RefineryResearchTree.I);

        /// <summary>Opens the panel over the current station screen.</summary>
        public static void Open(VisualElement screenRoot, VisualElement returnFocus)
        {
            ResearchPanel.Open(RefineryResearchTree.I, screenRoot, returnFocus, null);
        }

        public static void CloseIfOpen()
        {
            ResearchPanel.CloseIfOpen(RefineryResearchTree.I);
        }
    }
    internal sealed class RefineryResearchTree : ResearchTree
    {
        public static readonly RefineryResearchTree I = new RefineryResearchTree();
        private RefineryResearchTree() { }

        public override string ModalName => "go-research-modal";
        public override string LogName => "Refinery Research";
        public override string HubTop => Loc.T("graveoverhaul.research.ui.hub_top", "REFINERY");

        /// <summary>
        /// Yields one arm per kind in RefineryModCatalog.Kinds order (Laser, Press, Crusher,
        /// Rebate, Cutter, Lotto, Tagger). Each arm's colour sets its text tone, and each arm
        /// carries that kind's node chain.
        /// </summary>
        public override IEnumerable<ResearchArm> Arms()
        {
            foreach (MachineKind kind in RefineryModCatalog.Kinds)
            {
                yield return new ResearchArm(
                    KindName(kind), KindColour(kind), TextTone(KindColour(kind)),
                    ShapeOf(kind), IconOf(kind), RefineryModCatalog.For(kind));
            }
        }

        public override IResearchNode Get(string id) => RefineryModCatalog.Get(id);

        public override string ValueText(IResearchNode node)
        {
            // A node of any other type gets empty text rather than an exception.
            if (!(node is RefineryModDef d)) return "";
            // The Press and the rate machines show their value as a percentage; every other node as a flat bonus.
            if (d.Kind != MachineKind.Press && !RefineryModCatalog.IsRateKind(d.Kind))
                return "+" + d.Value.ToString("0.##", Loc.Culture);
            // Press 0.15 shows as "+15%", Crusher 0.12 as "+12%", and Laser 0.15 as the flat
            // "+0.15". Mathf.RoundToInt absorbs float error, so 0.22 shows as "+22%".
            return "+" + Mathf.RoundToInt(d.Value * 100f) + "%";
        }

        /// <summary>The word for what a node shape boosts: MULTIPLIER for squares, VALUE for diamonds, ON HIT otherwise.</summary>
        public override string KindWord(ResearchShape shape)
        {
            if (shape == ResearchShape.Square) return Loc.T("station.mods.kind_mult", "MULTIPLIER");
            if (shape == ResearchShape.Diamond) return Loc.T("graveoverhaul.research.ui.kind_value", "VALUE");
            return Loc.T("station.mods.kind_hit", "ON HIT");
        }

        public override string LegendText(ResearchShape shape)
        {
            switch (shape)
            {
                case ResearchShape.Diamond: return Loc.T("graveoverhaul.research.ui.legend_diamond", "Value per hit");
                case ResearchShape.Square:  return Loc.T("graveoverhaul.research.ui.legend_square", "Multiplier");
                case ResearchShape.Hex:     return Loc.T("station.mods.legend_hex", "Capstone");
                default:                    return Loc.T("graveoverhaul.research.ui.legend_circle", "On hit");
            }
        }

        public override string AppliesText(string armName)
        {
            // Loc.P fills the {machine} placeholder with the arm name, for example "APPLIES TO
            // EVERY CRUSHER".
            return Loc.F("graveoverhaul.research.ui.applies", "APPLIES TO EVERY {machine}", Loc.P("machine", armName));
        }

        public override string OwnedLine => Loc.T("graveoverhaul.research.ui.tip_owned", "Researched · always active on your refinery");

        public override bool IsOwned(string id) => RefineryModState.IsOwned(id);

        public override bool CanBuy(string id, out string reason) => RefineryModState.CanBuy(id, out reason);

        public override bool Buy(string id) => RefineryModState.Buy(id);

        public override bool CanRespec(GameState gs) => RefineryModState.CanRespec(gs);

        public override Dictionary<string, int> PreviewRefund(GameState gs) => RefineryModState.PreviewRefund(gs);

        public override void Respec(GameState gs) => RefineryModState.Respec(gs);

        /// <summary>
        /// Handlers added here run after each successful Buy or Respec, and the matching
        /// Unsubscribe takes them off the same static event.
        /// </summary>
        public override void Subscribe(Action handler) => RefineryModState.Changed += handler;

        public override void Unsubscribe(Action handler) => RefineryModState.Changed -= handler;

        public override string RespecTitle => Loc.T("graveoverhaul.research.respec_title", "RESPEC REFINERY RESEARCH");
        public override string RespecBody(string refund)
        {
            // The halving matches RefineryModState.RefundFor, which uses integer division per
            // cost. Brick Press I (167) gives back 83 and Brick Press II (315) gives back 157, for
            // 240 in total.
            return Loc.F("graveoverhaul.research.respec_body",
                         "Every Refinery Research upgrade is cleared and stops working at once. Only HALF of the shards you spent come back (rounded down per cost): you get {refund}.",
                         Loc.P("refund", refund));
        }

        // ── Display vocabulary ──

        private static ResearchShape ShapeOf(MachineKind kind)
        {
            // Rate kinds are checked before the switch, so Crusher, Rebate, Cutter and Lotto are
            // squares like Press. Laser is a diamond and Tagger falls through to a circle.
            if (RefineryModCatalog.IsRateKind(kind)) return ResearchShape.Square;
            switch (kind)
            {
                case MachineKind.Laser: return ResearchShape.Diamond;
                case MachineKind.Press: return ResearchShape.Square;
                default:                return ResearchShape.Circle;
            }
        }

        private static string IconOf(MachineKind kind)
        {
            switch (kind)
            {
                case MachineKind.Laser:   return "beam";
                case MachineKind.Tagger:  return "flame";
                case MachineKind.Press:   return "deep";
                case MachineKind.Crusher: return "crack";
                default:                  return "burst";
            }
        }

        private static string KindName(MachineKind kind)
        {
            switch (kind)
            {
                case MachineKind.Laser:   return Loc.T("graveoverhaul.research.ui.kind_laser", "LASER");
                case MachineKind.Tagger:  return Loc.T("station.refinery.machine_igniter", "IGNITER");
                case MachineKind.Press:   return Loc.T("station.refinery.machine_press", "PRESS");
                case MachineKind.Crusher: return Loc.T("station.refinery.machine_crusher", "CRUSHER");
                case MachineKind.Rebate:  return Loc.T("station.refinery.machine_kickback", "KICKBACK");
                case MachineKind.Cutter:  return Loc.T("station.refinery.machine_compliance", "COMPLIANCE");
                case MachineKind.Lotto:   return Loc.T("station.refinery.tray_lotto", "LOTTO");
                case MachineKind.Sorter:  return Loc.T("station.refinery.tray_sorter", "SORTER");
                // Any kind not listed falls back to its enum name in upper case, so an unexpected
                // kind still gets a label.
                default:                  return kind.ToString().ToUpperInvariant();
            }
        }

        private static Color KindColour(MachineKind kind)
        {
            switch (kind)
            {
                case MachineKind.Laser:   return RefineryPalette.Laser;
                case MachineKind.Tagger:  return RefineryPalette.Tagger;
                case MachineKind.Crusher: return RefineryPalette.Crusher;
                case MachineKind.Rebate:  return RefineryPalette.Rebate;
                case MachineKind.Cutter:  return RefineryPalette.Cutter;
                case MachineKind.Lotto:   return RefineryPalette.Lotto;
                case MachineKind.Sorter:  return RefineryPalette.Sorter;
                // Press has no case of its own and takes the default colour, as does any other
                // kind not listed.
                default:                  return RefineryPalette.Press;
            }
        }
    }

    /// <summary>
    /// MODEL CARD TIER. Makes the model card's tier progress and maxed flag count against the live tier list, so
    /// the added tier shows.
    /// </summary>
    [HarmonyPatch(typeof(RefineryScreen), "State")]
    internal static class RefineryStatePatch
    {
        /// <summary>
        /// Only the model card changes. Progress and the maxed flag are rebuilt from the live Tiers
        /// length, so a board at tier 3 of 4 reads "TIER 3 / 4" and is not maxed.
        /// </summary>
        private static void Postfix(RefineryScreen.CardKind kind, ref RefineryScreen.CardState __result)
        {
            if (kind != RefineryScreen.CardKind.Model)
                return;
            RefineryLine board = RefineryLine.Board;
            // With no board the original card state is returned unchanged.
            if (board == null)
                return;

            int max = RefineryLine.Tiers.Length;
            __result.maxed = board.Tier >= max;
            __result.progress = Loc.F("station.refinery.tier_of", "TIER {tier} / {max}",
                                      Loc.P("tier", board.Tier), Loc.P("max", max));
        }
    }

    /// <summary>
    /// PANEL EXPANSION FIXUP. After <c>RefineryScreen.PaintExpand</c>, rewrites the expansion card's tier text and
    /// pips from the live tier list, so the added tier is counted.
    /// </summary>
    [HarmonyPatch(typeof(RefineryScreen), "PaintExpand")]
    internal static class PaintExpandPatch
    {
        private static void Postfix(RefineryScreen __instance)
        {
            SafeExec.Run("PaintExpand fixup", () =>
            {
                RefineryLine board = RefineryLine.Board;
                if (board == null)
                {
                    return;
                }
                // The expansion card is reached by reflection, and if it can't be found the
                // original painting stays as it is.
                TipCardKit.Card xCard = RefineryReflection.GetXCard(__instance);
                if (xCard == null)
                {
                    return;
                }
                int max = RefineryLine.Tiers.Length;
                xCard.lv.text = Loc.F("station.refinery.tier_of", "TIER {tier} / {max}",
                                          Loc.P("tier", board.Tier), Loc.P("max", max));
                if (xCard.pips != null)
                {
                    // Pip count and fill follow the live tier list, so the added tier gets a pip
                    // of its own.
                    xCard.pips.Count = max;
                    xCard.pips.Filled = board.Tier;
                }
            });
        }
    }

    /// <summary>
    /// After the game config loads, appends a fourth lane tier to <c>RefineryLine.Tiers</c>, once.
    /// </summary>
    [HarmonyPatch(typeof(GameConfig), nameof(GameConfig.Load))]
    internal static class RefineryTierExpandPatch
    {
        /// <summary>
        /// Load can run more than once. The flag is set before the try, so the array grows by only
        /// one entry, and a failed attempt is never retried.
        /// </summary>
        private static bool _done;

        private static void Postfix()
        {
            if (_done) return;
            _done = true;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(RefineryLine), "Tiers");
                RefineryLine.TierDef[] old = (RefineryLine.TierDef[])field.GetValue(null);
                // One extra slot is added on top of a straight copy. For example, 3 entries become
                // 4, with the new tier at index 3.
                RefineryLine.TierDef[] tiers = new RefineryLine.TierDef[old.Length + 1];
                Array.Copy(old, tiers, old.Length);
                tiers[old.Length] = new RefineryLine.TierDef { lanes = 4, sockets = 10, scale = 0.4f,
                    price = 2400, name = "A FOURTH LANE (MODDED)" };
                // The new array replaces the static field as a whole, so code that reads
                // RefineryLine.Tiers after this sees the longer list.
                field.SetValue(null, tiers);
                Plugin.Log.LogInfo($"RefineryTierExpand: Tiers extended to {tiers.Length} entries (was {old.Length}).");
            }
            catch (Exception e)
            {
                // If anything throws before SetValue, Tiers keeps its old contents and only the
                // error is logged.
                Plugin.Log.LogError($"RefineryTierExpand setup failed: {e}");
            }
        }
    }

    /// <summary>
    /// Replaces RefineryLine.CanExpand so the line can grow into the added tier: expansion is refused past the
    /// last tier or while any socket is still free.
    /// </summary>
    [HarmonyPatch(typeof(RefineryLine), nameof(RefineryLine.CanExpand))]
    internal static class CanExpandPatch
    {
        /// <summary>
        /// Returning false replaces the original check entirely. The why text is cleared first, so
        /// a stale reason never survives a success.
        /// </summary>
        private static bool Prefix(RefineryLine __instance, ref string why, ref bool __result)
        {
            why = null;
            // The tier cap is tested before free sockets, so a maxed line always reports the cap
            // message even when sockets are still empty.
            if (__instance.Tier >= RefineryLine.Tiers.Length)
            {
                why = Loc.T("station.refinery.why_max_tier", "The line is as big as it gets (modded cap)");
                __result = false;
                return false;
            }
            if (__instance.FreeSockets() > 0)
            {
                why = Loc.T("station.refinery.why_fill_first", "Fill the sockets first");
                __result = false;
                return false;
            }
            // Expansion is allowed only when the tier is below Tiers.Length and FreeSockets()
            // returns 0.
            __result = true;
            return false;
        }
    }
}
