/*
 * Checks refinery machines: which kinds level and at what prices, laser levels and rates, how the
 * sim fires and orders hits, laser caps and hover texts, the expected-value readout, and the
 * fourth tier added by GameConfig.Load. Sim tests build a RefineryLine and drive a RefinerySim
 * with Feed and Tick, then read hits and timers from its machine stats. Screen tests go through
 * the Screen helper, which sets the shared RefineryLine.Board before a RefineryScreen is built.
 * They then read card states, tips and popovers, with money set on the game state. OnCommaMachine
 * runs a read under a comma-decimal culture to show that the figures do not follow the machine's
 * culture.
 */
using System;
using System.Globalization;
using System.Linq;
using GraveyardOrbit;
using GraveyardOrbit.ColourRules;
using GraveyardOrbit.UI;
using UnityEngine.UIElements;
using Xunit;
using static GraveyardOrbit.MachineKind;
using CardKind = GraveyardOrbit.UI.RefineryScreen.CardKind;

namespace GraveOverhaul.Tests
{
    /// <summary>Machine levels, lasers, caps and texts, and the fourth tier.</summary>
    public class RefineryMachineTests : GameTest
    {
        private RefineryScreen Screen(params Machine[] machines)
        {
            // The shared board is replaced before the screen is built. Later changes to
            // RefineryLine.Board, such as pending rocks, show after a Refresh.
            RefineryLine.Board = new RefineryLine(1, machines);
            var screen = new RefineryScreen(Ui);
            screen.BuildPage();
            return screen;
        }

        /// <summary>Reads a text while the machine's own culture writes decimals with a comma.</summary>
        private static string OnCommaMachine(Func<string> read)
        {
            // The old culture is restored in the finally block even if the read throws, so no
            // later test runs under the comma culture.
            CultureInfo was = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            try { return read(); }
            finally { CultureInfo.CurrentCulture = was; }
        }

        // ---------- machine levels ----------

        [Fact]
        public void LeveledMachinesGoFromOneToThreeAtTheTablePrices()
        {
            // These five kinds level; Press does not.
            foreach (MachineKind kind in new[] { Crusher, Kickback, Igniter, Compliance, Lotto })
                Assert.True(RefineryScreen.Levels(M(kind)));
            Assert.False(RefineryScreen.Levels(M(Press)));

            var crusher = M(Crusher);
            var line = new RefineryLine(1, crusher);
            // LevelPrice gives the cost of the next level: 120 at level 1, 180 at level 2, and 0
            // at level 3. At level 3 LevelUp fails and the level stays 3.
            Assert.Equal(120, RefineryScreen.LevelPrice(crusher));
            Assert.True(line.LevelUp(crusher));
            Assert.Equal(180, RefineryScreen.LevelPrice(crusher));
            Assert.True(line.LevelUp(crusher));
            Assert.Equal(0, RefineryScreen.LevelPrice(crusher));
            Assert.False(line.LevelUp(crusher));
            Assert.Equal(3, crusher.level);

            // A Lotto never added to this line cannot be leveled through it and stays at 1.
            var stray = M(Lotto);
            Assert.False(line.LevelUp(stray));
            Assert.Equal(1, stray.level);
        }

        [Fact]
        public void LeveledRatesTimeTheNextFireAndCapTheLottoWait()
        {
            var crusher = M(Crusher, 2);
            var lotto = M(Lotto, 3, lane: 1);
            var line = new RefineryLine(1, crusher, lotto);
            // A level 2 crusher fires 6 times a second and a level 3 lotto 0.2 times.
            Assert.Equal(6f, RefineryLine.RateOf(crusher));
            Assert.Equal(0.2f, RefineryLine.RateOf(lotto));

            var sim = new RefinerySim(line);
            // One chunk in lane 0, where the crusher sits, is hit once in the first 0.1 s tick.
            sim.Feed(new RefinerySim.Chunk { lane = 0, face = 1 });
            sim.Tick(0.1f);
            RefinerySim.MachineStat fired = sim.Machines[0];
            Assert.Equal(1, fired.hits);
            // After firing, the crusher is ready again one interval later, 1/6 s at rate 6,
            // checked to five decimals.
            Assert.Equal(fired.lastFire + 1f / 6f, fired.ready, 5);
            // The game's wait of 5 s, less the tick, is cut to the level 3 interval.
            Assert.Equal(2.5f, sim.Machines[1].lottoT, 5);
        }

        [Fact]
        public void UpgradesCardReadsLevelTextCostAndMoney()
        {
            var crusher = M(Crusher);
            RefineryScreen screen = Screen(crusher);
            screen.Selected = crusher;
            // Money one short of the $120 price.
            GameState.I.Money = 119;

            RefineryScreen.CardState s = screen.State(CardKind.Upgrades);
            Assert.Equal(("LEVEL 1 / 3", "Splits rocks faster.", 120, false, false),
                (s.progress, s.desc, s.cost, s.maxed, s.affordable));
            // Money equal to the price is enough.
            GameState.I.Money = 120;
            Assert.True(screen.State(CardKind.Upgrades).affordable);

            // At the top level the cost is 0 and the card is never affordable, whatever the money.
            crusher.level = 3;
            s = screen.State(CardKind.Upgrades);
            Assert.Equal(("LEVEL 3 / 3", "It splits as fast as it gets.", 0, true, false),
                (s.progress, s.desc, s.cost, s.maxed, s.affordable));
        }

        [Fact]
        public void TipCardAtTheTopLevelShowsTheTopText()
        {
            var kickback = M(Kickback, 3);
            RefineryScreen screen = Screen(kickback);
            // At level 3 the tip shows the top text; at level 2 it shows what the next level
            // brings.
            screen.ShowTip(kickback);
            Assert.Equal("It kicks as fast as it gets.", Ui.Q("rl-tip").Q<Label>("next-text").text);

            kickback.level = 2;
            screen.ShowTip(kickback);
            Assert.Equal("Works faster.", Ui.Q("rl-tip").Q<Label>("next-text").text);
        }

        [Fact]
        public void PopoverLevelUpButtonLevelsTheMachineAndCharges()
        {
            var compliance = M(Compliance);
            RefineryScreen screen = Screen(compliance);
            // $150 pays the $120 level-up and leaves $30.
            GameState.I.Money = 150;

            screen.OpenSocket(compliance);
            Assert.Contains("LV 1 / 3", Texts(screen.Popover));
            Button up = screen.Popover.Q<Button>();
            Assert.Equal("LEVEL UP · $120", up.text);
            Click(up);
            Assert.Equal(2, compliance.level);
            Assert.Equal(30, GameState.I.Money);

            // The popover is reopened to read the new state; with $30 left its button is disabled.
            screen.OpenSocket(compliance);
            Assert.False(screen.Popover.Q<Button>().enabledSelf);
            // At level 3 the button reads MAXED and stays disabled.
            compliance.level = 3;
            screen.OpenSocket(compliance);
            Assert.Equal("MAXED", screen.Popover.Q<Button>().text);
            Assert.False(screen.Popover.Q<Button>().enabledSelf);
        }

        // ---------- lasers ----------

        [Fact]
        public void LasersGoFromOneToSevenAtTheirPricesAndRates()
        {
            var laser = M(Laser);
            var line = new RefineryLine(1, laser);
            // Lasers cap at 7, unlike the three levels of the other leveled machines.
            Assert.Equal(7, RefineryScreen.MaxLevel(laser));
            // Holds the price read at each level from 1 to 7; the last is read after LevelUp fails
            // at 7.
            var prices = new System.Collections.Generic.List<int> { RefineryScreen.LevelPrice(laser) };
            while (line.LevelUp(laser)) prices.Add(RefineryScreen.LevelPrice(laser));
            Assert.Equal(new[] { 60, 60, 150, 250, 400, 600, 600 }, prices);
            Assert.Equal(7, laser.level);

            // The rate is 1.5 a level at levels 1 and 4, and level 9 reads 10.5, which is 1.5 × 7.
            Assert.Equal(1.5f, RefineryLine.LaserRate(1));
            Assert.Equal(6f, RefineryLine.LaserRate(4));
            Assert.Equal(10.5f, RefineryLine.LaserRate(9));
        }

        [Fact]
        public void LaserLevelCardReadsTheNextSpeedUpToSeven()
        {
            var laser = M(Laser, 4);
            RefineryScreen screen = Screen(laser);
            screen.Selected = laser;
            // At level 4 the card offers level 5 for $250, which exactly $250 can pay.
            GameState.I.Money = 250;
            RefineryScreen.CardState s = screen.State(CardKind.Level);
            Assert.Equal(("LEVEL 4 / 7", "Works ×5 as fast.", 250, false, true),
                (s.progress, s.desc, s.cost, s.maxed, s.affordable));

            // At level 7 the card is maxed with a cost of 0.
            laser.level = 7;
            s = screen.State(CardKind.Level);
            Assert.Equal(("LEVEL 7 / 7", "It is as fast as it gets.", 0, true, false),
                (s.progress, s.desc, s.cost, s.maxed, s.affordable));
        }

        [Fact]
        public void LaserTipAndPopoverShowSevenPipsAndTheModdedPrice()
        {
            var laser = M(Laser, 4);
            RefineryScreen screen = Screen(laser);
            // $249 is one short of the $250 price.
            GameState.I.Money = 249;

            screen.ShowTip(laser);
            VisualElement tip = Ui.Q("rl-tip");
            PipLane pips = tip.Q<PipLane>("pips");
            // Seven pips for seven levels, four of them filled at level 4.
            Assert.Equal(("LV 4 / 7", 7, 4), (tip.Q<Label>("lv").text, pips.Count, pips.Filled));
            Assert.Equal(new[] { "LV 4 / 7", "NEXT · LV 5", "Works ×5 as fast.", "Level up",
                "HOLD LEFT CLICK · NOT ENOUGH MONEY", "$250" }, Texts(tip));
            // Short of money, the hold row is disabled, its prompt gains NOT ENOUGH MONEY, and the
            // up-track is hidden.
            Assert.False(tip.Q("row").enabledSelf);
            Assert.Equal(DisplayStyle.None, tip.Q("up-track").style.display.value);

            // With exactly $250 the prompt loses the money note and the row is enabled.
            GameState.I.Money = 250;
            screen.ShowTip(laser);
            Assert.Equal("HOLD LEFT CLICK", Texts(tip)[4]);
            Assert.True(tip.Q("row").enabledSelf);

            // The popover shows the same seven pips, with the level label in the same parent.
            screen.OpenSocket(laser);
            PipLane popPips = screen.Popover.Q<PipLane>("pop-pips");
            Assert.Equal((7, 4), (popPips.Count, popPips.Filled));
            Assert.Equal("LV 4 / 7", popPips.parent.Q<Label>().text);
        }

        [Fact]
        public void LaserFiresTwicePerCooldown()
        {
            var laser = M(Laser);
            // A level 1 laser's rate is 3, twice LaserRate(1) of 1.5.
            Assert.Equal(3f, RefineryLine.RateOf(laser));
            var sim = new RefinerySim(new RefineryLine(1, laser));
            sim.Feed(new RefinerySim.Chunk { lane = 0, face = 1 });
            // Three short ticks give two hits, the pair fired within the first cooldown.
            for (int i = 0; i < 3; i++) sim.Tick(0.01f);
            Assert.Equal(2, sim.Machines[0].hits);
            // After one interval of 1/3 s and a short tick, a second pair lands, making 4.
            sim.Tick(1f / 3f);
            sim.Tick(0.01f);
            Assert.Equal(4, sim.Machines[0].hits);
        }

        [Fact]
        public void LaserLanesHitTheLargestFaceFirstAndOtherLanesKeepTheirOrder()
        {
            // The laser is in lane 0 and the crusher in lane 1. The chunks alternate lanes: lane 0
            // has faces 2, 9, 5 and lane 1 has faces 3, 8.
            var sim = new RefinerySim(new RefineryLine(2, M(Laser, lane: 0), M(Crusher, lane: 1)));
            var chunks = new[] { (0, 2), (1, 3), (0, 9), (1, 8), (0, 5) }
                .Select(c => new RefinerySim.Chunk { lane = c.Item1, face = c.Item2 }).ToArray();
            foreach (var c in chunks) sim.Feed(c);
            sim.Tick(0.01f);
            // In one tick the laser hits the face 9 chunk rather than the first one fed, while the
            // crusher hits its lane's first chunk, face 3.
            Assert.Equal(new[] { 0, 1, 1, 0, 0 }, chunks.Select(c => c.hits));
        }

        // ---------- caps and texts ----------

        [Fact]
        public void LaserCapsScaleWithTheFace()
        {
            // Caps are multiples of the face: face 2 gives 5 × 2 = 10, and a split rock gives 8.5
            // × 2 = 17.
            Assert.Equal((5f, 8.5f), (LineRules.LaserCapX, LineRules.HalfCapX));
            Assert.Equal(10f, LineRules.CapOf(new RockState { face = 2 }));
            Assert.Equal(17f, LineRules.CapOf(new RockState { face = 2, split = true }));
        }

        [Fact]
        public void CrewsCardAndItsPaysRowShowTheCap()
        {
            // The Crews text for gold names the $1 a hit and the $5 cap; Model has no description.
            Assert.Equal("Only fires at gold rocks passing under it. Every hit adds $1, up to $5 a rock. Buy more or upgrade to keep up with the pace.",
                RefineryScreen.PartDesc(CardKind.Crews, Colour.Gold));
            Assert.Equal("", RefineryScreen.PartDesc(CardKind.Model, Colour.Gold));

            RefineryScreen screen = Screen();
            screen.ShowPartTip(CardKind.Crews);
            // The part tip's second text is the pays row; the Model tip holds only its heading.
            Assert.Equal("Pays: +$1 a hit, up to $5", Texts(Ui.Q("rl-part-tip"))[1]);
            screen.ShowPartTip(CardKind.Model);
            Assert.Equal(new[] { "MODEL" }, Texts(Ui.Q("rl-part-tip")));
        }

        [Fact]
        public void HoverTextGainsTheRebateOrTheCapLine()
        {
            // The Refinery gains a line about a second pass, a level 2 laser gains the cap line
            // with ×5 and ×8.5, and Press gains neither.
            Assert.Equal("LV 1 · 1/S · SENDS THE ROCK AROUND FOR A SECOND PASS, FROM ANY SOCKET",
                RefineryScreen.Numbers(M(Refinery)));
            Assert.Equal("LV 2 · 6/S · CAPPED AT ×5 (×8.5 IF SPLIT FIRST)", RefineryScreen.Numbers(M(Laser, 2)));
            // The game is in English, so a machine that writes decimals with a comma changes nothing.
            Assert.Equal("LV 2 · 6/S · CAPPED AT ×5 (×8.5 IF SPLIT FIRST)", OnCommaMachine(() => RefineryScreen.Numbers(M(Laser, 2))));
            Assert.Equal("LV 1 · 1/S", RefineryScreen.Numbers(M(Press)));
        }

        [Fact]
        public void EvReadoutSitsBesideTheHaulRateAndFollowsThePendingRocks()
        {
            RefineryScreen screen = Screen(new Machine { kind = Laser, colour = Colour.Red });
            // A second BuildPage still leaves three children in the top row, so rebuilding does
            // not stack a second readout.
            screen.BuildPage();
            VisualElement top = Ui.Q("rl-top");
            Assert.Equal(3, top.childCount);

            // 3 red and 1 blue pending give the 75% kept.
            RefineryLine.Board.Pending[Colour.Red] = 3;
            RefineryLine.Board.Pending[Colour.Blue] = 1;
            screen.Refresh();
            // 2.5 rocks a second, 75% red: 3 hits a second give red rocks 1.6 hits each.
            Assert.Equal("EXPECTED ×2.20 · KEEPING 75%", ((Label)top[2]).text);
            // A Refresh under the comma culture still writes 2.20 with a dot.
            Assert.Equal("EXPECTED ×2.20 · KEEPING 75%", OnCommaMachine(() => { screen.Refresh(); return ((Label)top[2]).text; }));
        }

        [Fact]
        public void RebateTakesOnlyPlainRocksAtTheLineValue()
        {
            // A value of 1.001 still counts as the line value, but 1.01 does not.
            Assert.True(LineRules.Rebate(new RockState { value = 1.001f }));
            Assert.False(LineRules.Rebate(new RockState { value = 1.01f }));
            // Each of these flags alone keeps a rock from the rebate.
            foreach (RockState r in new[]
            {
                new RockState { ingot = true }, new RockState { gem = true }, new RockState { jackpot = true },
                new RockState { kicked = true }, new RockState { split = true },
            })
                Assert.False(LineRules.Rebate(r));
        }

        // ---------- tiers ----------

        [Fact]
        public void ConfigLoadAddsOneTierThatTheCardsAndExpansionCount()
        {
            // GameConfig.Load adds the fourth entry to the static tier table.
            GameConfig.Load();
            Assert.Equal(4, RefineryLine.Tiers.Length);
            Assert.Equal("A FOURTH LANE (MODDED)", RefineryLine.Tiers[3].name);

            RefineryScreen screen = Screen(M(Laser));
            RefineryLine line = RefineryLine.Board;
            // One laser leaves sockets empty, so the line cannot expand.
            Assert.False(line.CanExpand(out string why));
            Assert.Equal("Fill the sockets first", why);

            // Tier is set directly on the board, and PaintExpand repaints the card to show 3 of 4
            // pips.
            line.Tier = 3;
            screen.PaintExpand();
            VisualElement card = Ui.Q("rl-expand");
            Assert.Equal(("TIER 3 / 4", 4, 3), (card.Q<Label>("lv").text, card.Q<PipLane>("pips").Count, card.Q<PipLane>("pips").Filled));
            RefineryScreen.CardState model = screen.State(CardKind.Model);
            Assert.Equal(("TIER 3 / 4", false), (model.progress, model.maxed));

            // At tier 4, expansion stops with the modded cap reason and the Model card is maxed.
            line.Tier = 4;
            Assert.False(line.CanExpand(out why));
            Assert.Equal("The line is as big as it gets (modded cap)", why);
            Assert.True(screen.State(CardKind.Model).maxed);

            // This line of six presses can expand, and a passing CanExpand sets why to null.
            var full = new RefineryLine(2, Enumerable.Range(0, 6).Select(_ => M(Press)).ToArray());
            Assert.True(full.CanExpand(out why));
            Assert.Null(why);
        }
    }
}
