// Stand-in for the game's refinery screen: the report with its haul rate, the cards, the tip card,
// the part tip and the socket popover. Plain game logic over the element tree.
using GraveyardOrbit.ColourRules;
using UnityEngine.UIElements;

namespace GraveyardOrbit.UI
{
    public class RefineryScreen
    {
        public enum CardKind { Model, Crews, Upgrades, Level }

        public struct CardState
        {
            public string progress;
            public string desc;
            public int cost;
            public bool maxed;
            public bool affordable;
        }

        /// <summary>The number of tiers the screen's cards were written for.</summary>
        private const int TierCount = 3;

        private readonly VisualElement _host;
        private VisualElement _root;
        private VisualElement _report;
        private VisualElement _ptipRows;
        private VisualElement _upFill;
        private Label _haulRate;
        private TipCardKit.Card _tipCard;
        private TipCardKit.Card _xCard;

        public RefineryScreen(VisualElement host)
        {
            _host = host;
        }

        public Machine Selected { get; set; }
        public VisualElement Popover { get; private set; }

        public static bool Levels(Machine m) => m != null && m.kind == MachineKind.Laser;
        public static int MaxLevel(Machine m) => 3;
        public static int LevelPrice(Machine m) => RefineryLine.LaserLevelPrice(m);

        public static string Numbers(Machine m) =>
            Loc.F("station.refinery.numbers", "LV {level} · {rate}/S",
                ("level", m.level), ("rate", RefineryLine.RateOf(m).ToString("0.#", Loc.Culture)));

        public static string PartDesc(CardKind kind, Colour colour) => kind == CardKind.Crews
            ? Loc.F("station.refinery.desc_crew", "Only fires at {color} rocks passing under it. Every hit adds $1.",
                ("color", RefineryPalette.Name(colour).ToLowerInvariant()))
            : "";

        /// <summary>
        /// Builds the page's parts afresh. The screen root and its report are made once and keep
        /// whatever else was put in them.
        /// </summary>
        public void BuildPage()
        {
            if (_root == null)
            {
                _root = new VisualElement { name = "refinery-screen" };
                _report = new VisualElement { name = "rl-report" };
                _root.Add(_report);
                _host.Add(_root);
            }
            _haulRate?.parent.RemoveFromHierarchy();
            _xCard?.root.RemoveFromHierarchy();
            _tipCard?.root.RemoveFromHierarchy();
            _ptipRows?.RemoveFromHierarchy();

            var top = new VisualElement { name = "rl-top" };
            top.Add(new Label(Loc.T("station.refinery.title", "REFINERY")));
            _haulRate = new Label("");
            _haulRate.AddToClassList("rl-top__rate");
            top.Add(_haulRate);
            _report.Add(top);
            _xCard = new TipCardKit.Card("rl-expand");
            _tipCard = new TipCardKit.Card("rl-tip");
            _upFill = new VisualElement();
            var track = new VisualElement { name = "up-track" };
            track.Add(_upFill);
            _tipCard.root.Add(track);
            _ptipRows = new VisualElement { name = "rl-part-tip" };
            _root.Add(_xCard.root);
            _root.Add(_tipCard.root);
            _root.Add(_ptipRows);
        }

        public void Refresh()
        {
            RefineryLine line = RefineryLine.Board;
            if (_haulRate == null || line == null) return;
            float rate = 1f / RefinerySim.FeedInterval(line.PendingTotal);
            _haulRate.text = Loc.F("station.refinery.haul_rate", "HAULING {rate} ORE/S",
                ("rate", rate.ToString("0.0", Loc.Culture)));
        }

        public void Hide()
        {
            if (_root != null) _root.style.display = DisplayStyle.None;
        }

        public CardState State(CardKind kind)
        {
            var s = new CardState { progress = "", desc = "" };
            Machine m = Selected;
            int money = GameState.I != null ? GameState.I.Money : 0;
            if (kind == CardKind.Model && RefineryLine.Board != null)
            {
                int tier = RefineryLine.Board.Tier;
                s.progress = Loc.F("station.refinery.tier_of", "TIER {tier} / {max}", ("tier", tier), ("max", TierCount));
                s.maxed = tier >= TierCount;
                s.cost = tier < RefineryLine.Tiers.Length ? RefineryLine.Tiers[tier].price : 0;
                s.affordable = !s.maxed && money >= s.cost;
            }
            else if ((kind == CardKind.Level || kind == CardKind.Upgrades) && Levels(m))
            {
                int max = MaxLevel(m);
                s.progress = Loc.F("station.refinery.level_of", "LEVEL {level} / {max}", ("level", m.level), ("max", max));
                s.maxed = m.level >= max;
                s.cost = s.maxed ? 0 : LevelPrice(m);
                s.affordable = !s.maxed && money >= s.cost;
            }
            return s;
        }

        /// <summary>Levels the selected machine up, charging its price, when the money covers it.</summary>
        public void Buy(CardKind kind)
        {
            Machine m = Selected;
            GameState gs = GameState.I;
            if ((kind != CardKind.Level && kind != CardKind.Upgrades) || m == null || gs == null
                || RefineryLine.Board == null) return;
            int price = LevelPrice(m);
            if (gs.Money < price || !RefineryLine.Board.LevelUp(m)) return;
            gs.Money -= price;
            Refresh();
        }

        public void ShowTip(Machine m)
        {
            if (_tipCard == null || m == null) return;
            _tipCard.root.style.display = Levels(m) ? DisplayStyle.Flex : DisplayStyle.None;
            if (!Levels(m)) return;
            int max = MaxLevel(m);
            bool top = m.level >= max;
            int cost = top ? 0 : LevelPrice(m);
            bool afford = !top && GameState.I != null && GameState.I.Money >= cost;
            _tipCard.lv.text = Loc.F("station.refinery.lv_of", "LV {level} / {max}", ("level", m.level), ("max", max));
            _tipCard.pips.Count = max;
            _tipCard.pips.Filled = m.level;
            _tipCard.nextHead.text = top ? Loc.T("station.refinery.tip_top_head", "TOP LEVEL")
                : Loc.F("station.refinery.tip_next_lv", "NEXT · LV {level}", ("level", m.level + 1));
            _tipCard.nextText.text = top ? Loc.T("station.refinery.tip_top", "Nothing left to upgrade.")
                : Loc.T("station.refinery.tip_next", "Works faster.");
            TipCardKit.FillRow(_tipCard.rows[0], "kbm_mouse_left", Loc.T("station.refinery.row_level_up", "Level up"),
                Loc.T("station.refinery.btn_hold_left", "HOLD LEFT CLICK"),
                top ? "" : "$" + cost.ToString("N0", Loc.Culture), TipCardKit.Green, afford);
            _upFill.parent.style.display = afford ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Selects the machine and opens its popover over the page.</summary>
        public void OpenSocket(Machine m)
        {
            Popover?.RemoveFromHierarchy();
            Selected = m;
            Popover = new VisualElement { name = "pop" };
            Popover.Add(new Label(Numbers(m)));
            if (m.kind == MachineKind.Laser)
            {
                var row = new VisualElement();
                row.Add(new Label(Loc.F("station.refinery.lv_of", "LV {level} / {max}",
                    ("level", m.level), ("max", MaxLevel(m)))));
                row.Add(new PipLane { name = "pop-pips", Count = MaxLevel(m), Filled = m.level });
                Popover.Add(row);
            }
            _root.Add(Popover);
        }

        public void ShowPartTip(CardKind kind)
        {
            _ptipRows.Clear();
            _ptipRows.Add(new Label(kind.ToString().ToUpperInvariant()));
            if (kind != CardKind.Crews) return;
            _ptipRows.Add(new Label(Loc.T("station.refinery.pays_plain", "Pays: +$1 a hit")));
            _ptipRows.Add(new Label(Loc.T("station.refinery.fires_plain", "Fires: at rocks of its colour")));
        }

        /// <summary>The expansion card: the tier, its pips and what stands in the way.</summary>
        public void PaintExpand()
        {
            RefineryLine line = RefineryLine.Board;
            if (_xCard == null || line == null) return;
            _xCard.lv.text = Loc.F("station.refinery.tier_of", "TIER {tier} / {max}", ("tier", line.Tier), ("max", TierCount));
            _xCard.pips.Count = TierCount;
            _xCard.pips.Filled = line.Tier;
            _xCard.nextText.text = line.CanExpand(out string why)
                ? Loc.T("station.refinery.expand_ready", "Ready to expand") : why;
        }
    }
}
