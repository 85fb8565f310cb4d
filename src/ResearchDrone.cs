/*
 * Feeds owned drone research into drone stats and defines the research tree shown from the drone
 * bay. Three postfixes add owned node values to the miner work radius, hauler bank runs and seeker
 * ping interval. DroneResearchPanel wraps the shared ResearchPanel for the single
 * DroneResearchTree instance. That tree supplies one arm per role with its colour, shape and icon,
 * plus localized labels. It hands ownership, purchase, respec and change events to DroneModState.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
namespace GraveOverhaul
{
    [HarmonyPatch(typeof(DroneCatalog), nameof(DroneCatalog.MinerWorkRadius), MethodType.Getter)]
    internal static class ResearchMinerWorkRadiusPatch
    {
        private static void Postfix(ref float __result)
        {
            // Runs on every read of the radius, so a newly bought node takes effect on the next
            // read; a value of zero leaves the radius unchanged.
            __result += DroneModCatalog.OwnedValue(DroneModCatalog.MinerRadius1);
        }
    }
    [HarmonyPatch(typeof(DroneCatalog), nameof(DroneCatalog.BankRuns))]
    internal static class ResearchBankRunsPatch
    {
        private static void Postfix(ref int __result)
        {
            // The summed hauler values are rounded to a whole run count before being added; 1.5
            // becomes 2.
            __result += Mathf.RoundToInt(DroneModCatalog.OwnedValue(DroneModCatalog.HaulerRuns1, DroneModCatalog.HaulerRuns2));
        }
    }
    [HarmonyPatch(typeof(DroneCatalog), nameof(DroneCatalog.SeekerPingSecs), MethodType.Getter)]
    internal static class ResearchSeekerPingPatch
    {
        internal const float MinPingSecs = 2f;
        private static void Postfix(ref float __result)
        {
            float cut = DroneModCatalog.OwnedValue(DroneModCatalog.SeekerPing1);
            // Nothing owned, or a non-positive value, leaves the interval as the game computed it.
            if (cut <= 0f) return;
            // The cut can't push the interval below the smaller of the original and 2 seconds.
            // Example: 6s with a 5s cut gives max(2, 1) = 2s; 1.5s with a 1s cut gives max(1.5,
            // 0.5), so the interval stays 1.5s.
            __result = Mathf.Max(Mathf.Min(__result, MinPingSecs), __result - cut);
        }
    }
    internal static class DroneResearchPanel
    {
        public static bool IsOpen => ResearchPanel.IsOpenFor(DroneResearchTree.I);
        public static void Open(VisualElement screenRoot, VisualElement returnFocus, Action onClosed = null)
        {
            ResearchPanel.Open(DroneResearchTree.I, screenRoot, returnFocus, onClosed);
        }
        public static void CloseIfOpen()
        {
            ResearchPanel.CloseIfOpen(DroneResearchTree.I);
        }
    }
    internal sealed class DroneResearchTree : ResearchTree
    {
        /// <summary>
        /// The only instance, since the constructor is private; the panel wrapper and the
        /// open-state check all key on it.
        /// </summary>
        public static readonly DroneResearchTree I = new DroneResearchTree();
        private DroneResearchTree() { }
        public override string ModalName => "go-drone-research-modal";
        public override string LogName => "Drone Research";
        public override string HubTop => Loc.T("graveoverhaul.drone_research.ui.hub_top", "DRONE");
        public override IEnumerable<ResearchArm> Arms()
        {
            // One arm per role in catalog order, with the text tone derived from the same role
            // colour.
            foreach (var role in DroneModCatalog.Roles)
                yield return new ResearchArm(DroneCatalog.RoleName(role).ToUpperInvariant(),
                    RoleColour(role), TextTone(RoleColour(role)), ShapeOf(role), IconOf(role),
                    DroneModCatalog.For(role));
        }
        public override IResearchNode Get(string id) { return DroneModCatalog.Get(id); }
        public override string ValueText(IResearchNode node)
        {
            var m = node as DroneModDef;
            // Nodes that aren't drone mods show no value text.
            if (m == null) return "";
            // Seeker values are time cuts, shown with a forced minus sign and up to two decimals;
            // every other role shows a rounded whole number with a plus.
            if (m.Role == DroneRole.Seeker)
                return "-" + Mathf.Abs(m.Value).ToString("0.##", Loc.Culture) + "s";
            return "+" + Mathf.RoundToInt(m.Value);
        }
        public override string KindWord(ResearchShape shape)
        {
            switch (shape)
            {
                case ResearchShape.Square: return Loc.T("graveoverhaul.drone_research.ui.kind_capacity", "CAPACITY");
                case ResearchShape.Diamond: return Loc.T("graveoverhaul.drone_research.ui.kind_speed", "SPEED");
                // Every shape not matched above, including Circle, reads as range.
                default: return Loc.T("graveoverhaul.drone_research.ui.kind_range", "RANGE");
            }
        }
        public override string LegendText(ResearchShape shape)
        {
            switch (shape)
            {
                case ResearchShape.Diamond: return Loc.T("graveoverhaul.drone_research.ui.legend_diamond", "Speed");
                case ResearchShape.Square: return Loc.T("graveoverhaul.drone_research.ui.legend_square", "Capacity");
                case ResearchShape.Hex: return Loc.T("station.mods.legend_hex", "Capstone");
                default: return Loc.T("graveoverhaul.drone_research.ui.legend_circle", "Range");
            }
        }
        public override string AppliesText(string armName)
        {
            return Loc.F("graveoverhaul.drone_research.ui.applies", "APPLIES TO EVERY {role}", ("role", armName));
        }
        public override string OwnedLine
        {
            get { return Loc.T("graveoverhaul.drone_research.ui.tip_owned", "Researched · always active on your drones"); }
        }
        public override string RespecTitle
        {
            get { return Loc.T("graveoverhaul.drone_research.ui.respec_title", "RESPEC DRONE RESEARCH"); }
        }
        public override string RespecBody(string refund)
        {
            return Loc.F("graveoverhaul.drone_research.ui.respec_body",
                "Every Drone Research upgrade is cleared and stops working at once. Only HALF of the shards you spent come back (rounded down per cost): you get {refund}.",
                ("refund", refund));
        }
        public override bool IsOwned(string id) { return DroneModState.IsOwned(id); }
        public override bool CanBuy(string id, out string reason) { return DroneModState.CanBuy(id, out reason); }
        public override bool Buy(string id) { return DroneModState.Buy(id); }
        public override bool CanRespec(GameState gs) { return DroneModState.CanRespec(gs); }
        public override Dictionary<string, int> PreviewRefund(GameState gs) { return DroneModState.PreviewRefund(gs); }
        /// <summary>
        /// Respec here always saves straight away.
        /// </summary>
        public override void Respec(GameState gs) { DroneModState.Respec(gs, save: true); }
        /// <summary>
        /// The handler stays attached to DroneModState.Changed until Unsubscribe is called with the
        /// same delegate.
        /// </summary>
        public override void Subscribe(Action handler) { DroneModState.Changed += handler; }
        public override void Unsubscribe(Action handler) { DroneModState.Changed -= handler; }
        private static Color RoleColour(DroneRole role)
        {
            switch (role)
            {
                case DroneRole.Hauler: return MetaUi.Hex(0x4A8CFF);
                case DroneRole.Seeker: return MetaUi.Hex(0x9B7BFF);
                // Miners and any role not listed share the orange accent also used for the bay's
                // divider.
                default: return MetaUi.Orange;
            }
        }
        private static ResearchShape ShapeOf(DroneRole role)
        {
            switch (role)
            {
                case DroneRole.Hauler: return ResearchShape.Square;
                case DroneRole.Seeker: return ResearchShape.Diamond;
                // Miners and any role not listed get the circle, which KindWord and LegendText
                // read as range.
                default: return ResearchShape.Circle;
            }
        }
        private static string IconOf(DroneRole role)
        {
            switch (role)
            {
                case DroneRole.Hauler: return "magnet";
                case DroneRole.Seeker: return "echo";
                default: return "rings";
            }
        }
    }
}
