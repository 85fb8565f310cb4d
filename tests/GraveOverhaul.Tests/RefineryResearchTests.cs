/*
 * Tests for Refinery Research that drive the game's real static state through GameTest helpers and
 * then read it back. They cover the purchase rules, persistence to the save file, respec refunds,
 * the multipliers that owned nodes apply to lasers, machine rates and the press, and the research
 * panel with its keyboard, pad and Escape handling. Helpers seed ownership by loading a crafted
 * save, and open the panel by building the refinery page and clicking its research key.
 */
using System.IO;
using System.Linq;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GraveyardOrbit.MachineKind;

namespace GraveOverhaul.Tests
{
    /// <summary>Refinery Research: buying, owning and respeccing, its effects, the key and the panel.</summary>
    public class RefineryResearchTests : GameTest
    {
        /// <summary>
        /// Must equal Plugin.ShardId, which the first test checks, so that grants and balances here
        /// hit the currency that research spends.
        /// </summary>
        private const string Shard = "tok_shard";

        /// <summary>Loads a save whose profile owns these ids.</summary>
        private void Own(params object[] ids)
        {
            // Takes object rather than string so that a test can put non-string entries into the
            // owned array.
            LoadSave(new JObject { ["refinery_mods"] = new JObject { ["owned"] = new JArray(ids) } });
        }

        private RefineryScreen OpenPanel()
        {
            // The page must be built before the key can be found, because the key's button is
            // looked up by name inside it.
            var screen = new RefineryScreen(Ui);
            screen.BuildPage();
            Click(Ui.Q("go-research-key").Q<Button>());
            return screen;
        }

        [Fact]
        public void BuyingSpendsShardsAndTheSaveLoadsItBackOwned()
        {
            Assert.Equal(13, RefineryModCatalog.All.Count);
            Assert.Equal(new[] { Laser, Press, Crusher, Rebate, Cutter, Lotto, Tagger },
                RefineryModCatalog.All.Select(d => d.Kind).Distinct());
            Assert.Equal(Shard, Plugin.ShardId);
            ColourTokens.Grant(Shard, 152);
            // LaserFocus1 costs exactly 152, because a grant of 152 leaves a balance of 0 after
            // buying it.
            Assert.True(RefineryModState.Buy(RefineryModCatalog.LaserFocus1));
            Assert.Equal(0, ColourTokens.Balance(Shard));

            // Buy writes the save at once, so the file already lists the node before any explicit
            // save, and a fresh GameState read from it still owns it.
            JObject saved = JObject.Parse(File.ReadAllText(SavePath));
            Assert.Equal(new[] { "laser_focus_1" }, saved["refinery_mods"]["owned"].Values<string>());
            GameState.I = new GameState(SavePath);
            Assert.True(RefineryModState.IsOwned(RefineryModCatalog.LaserFocus1));
            Assert.Equal(0, ColourTokens.Balance(Shard));
        }

        [Fact]
        public void CanBuyGivesTheFirstReasonThatApplies()
        {
            string why;
            Assert.False(RefineryModState.CanBuy("no_such_node", out why));
            Assert.Equal("Unknown research", why);
            GameState live = GameState.I;
            GameState.I = null;
            Assert.False(RefineryModState.CanBuy(RefineryModCatalog.LaserFocus1, out why));
            Assert.Equal("No game loaded", why);
            GameState.I = live;
            // Balance is 0 here, yet the prerequisite reason wins, which shows that the checks run
            // in a fixed order: unknown, no game, locked, shards, owned.
            Assert.False(RefineryModState.CanBuy(RefineryModCatalog.LaserFocus2, out why));
            Assert.Equal("Research the previous upgrade first", why);
            // 151 is one short of the 152 cost, and the failed Buy must leave the balance
            // untouched.
            ColourTokens.Grant(Shard, 151);
            Assert.False(RefineryModState.CanBuy(RefineryModCatalog.LaserFocus1, out why));
            Assert.Equal("Not enough Shards", why);
            Assert.False(RefineryModState.Buy(RefineryModCatalog.LaserFocus1));
            Assert.Equal(151, ColourTokens.Balance(Shard));

            ColourTokens.Grant(Shard, 1);
            Assert.True(RefineryModState.CanBuy(RefineryModCatalog.LaserFocus1, out why));
            Assert.Null(why);
            RefineryModState.Buy(RefineryModCatalog.LaserFocus1);
            Assert.False(RefineryModState.CanBuy(RefineryModCatalog.LaserFocus1, out why));
            Assert.Equal("Owned", why);
        }

        [Fact]
        public void RespecClearsTheOwnedListAndHandsBackHalfOfEachCostRoundedDown()
        {
            // An id this build doesn't know, and a non-string entry, are ignored and dropped.
            Own("crusher_speed_1", "crusher_speed_2", "press_temper_1", "old_node", 5);
            Assert.Equal(3, RefineryModState.Owned().Count());
            // A state read fresh from SavePath has nothing to respec, while the loaded GameState.I
            // does.
            Assert.False(RefineryModState.CanRespec(new GameState(SavePath)));
            Assert.True(RefineryModState.CanRespec(GameState.I));
            // 97, 112 and 167 give back 48, 56 and 83.
            Assert.Equal(187, RefineryModState.PreviewRefund(GameState.I)[Shard]);

            Assert.Equal(187, RefineryModState.Respec(GameState.I)[Shard]);
            Assert.Equal(187, ColourTokens.Balance(Shard));
            Assert.Empty(RefineryModState.Owned());
            Assert.False(RefineryModState.CanRespec(GameState.I));
            // With nothing owned, Respec returns an empty refund map rather than a zero entry.
            Assert.Empty(RefineryModState.Respec(GameState.I));

            GameState.I = new GameState(SavePath);
            Assert.Empty(JObject.Parse(File.ReadAllText(SavePath))["refinery_mods"]["owned"]);
            Assert.Equal(187, ColourTokens.Balance(Shard));
        }

        [Fact]
        public void OwnedNodesRaiseLaserValueMachineRatesAndThePress()
        {
            var line = new RefineryLine(2, M(Crusher), M(Kickback), M(Compliance), M(Lotto), M(Press));
            var rock = new RockState { face = 1, value = 1f };
            var tagged = new RockState { face = 1, value = 1f, tagged = true };
            // A tagged rock already gets 0.2 from the laser before any research is owned.
            Assert.Equal(0.2f, LineRules.LaserAdd(in tagged), 5);
            Assert.Equal(4f, RefineryLine.RateOf(line.Machines[0]));

            Own(RefineryModCatalog.All.Select(d => (object)d.Id).ToArray());
            // Owning every node lifts the untagged add from its base to 0.5, and the tagged add
            // from 0.2 to 0.76.
            Assert.Equal(0.5f, LineRules.LaserAdd(in rock), 5);
            Assert.Equal(0.76f, LineRules.LaserAdd(in tagged), 5);
            // Near the cap the research adds only what is left under it.
            var nearCap = new RockState { face = 1, value = 4.7f };
            // 4.7 plus 0.3 reaches 5, so the add is cut to the room left under the cap.
            Assert.Equal(0.3f, LineRules.LaserAdd(in nearCap), 5);

            // Rates are rounded to hundredths so that float products compare exactly; 4 becomes
            // 4.88 for the crusher.
            Assert.Equal(new[] { 4.88f, 1.22f, 2.44f }, line.Machines.Take(3).Select(RefineryLine.RateOf).Select(r => Mathf.Round(r * 100f) / 100f));
            Assert.Equal(0.2f, RefineryLine.RateOf(line.Machines[3]));
            var sim = new RefinerySim(line);
            sim.Tick(0.1f);
            Assert.Equal(5f / 1.18f, sim.Machines[3].lottoT, 4);
            // PressBonus reads the same owned set, so the press gains too without any per-machine
            // setup.
            Assert.Equal(0.47f, line.PressBonus(), 5);
        }

        [Fact]
        public void ResearchKeyOpensThePanelAndHideBackAndEscapeCloseIt()
        {
            RefineryScreen screen = OpenPanel();
            // Building the page again while the panel is open must not add a second RESEARCH key,
            // which the Single assert checks.
            screen.BuildPage();
            Assert.Single(Texts(Ui.Q("rl-report")), "RESEARCH");
            VisualElement modal = Ui.Q("go-research-modal");
            Assert.Same(Ui.Q("refinery-screen"), modal.parent);
            // A non-null panel means the modal is attached to a live panel, not merely created.
            Assert.NotNull(modal.panel);

            screen.Hide();
            Assert.Null(Ui.Q("go-research-modal"));

            var root = new GameRoot();
            OpenPanel();
            In.Press(KeyCode.Escape);
            // ClaimBack hands this Escape to another consumer, so the update leaves the panel
            // open, and the handbook step then also keeps it open.
            In.ClaimBack();
            root.Update();
            Handbook.Showing = true;
            In.Press(KeyCode.Escape);
            root.Update();
            Assert.NotNull(Ui.Q("go-research-modal"));
            Handbook.Showing = false;
            In.Press(KeyCode.Escape);
            root.Update();
            Assert.Null(Ui.Q("go-research-modal"));

            // With the pause menu open, Escape is the pause menu's.
            In.Press(KeyCode.Escape);
            // This Escape, with no panel open, opens the pause menu, so the Escape after OpenPanel
            // goes to that menu and the modal stays.
            root.Update();
            OpenPanel();
            In.Press(KeyCode.Escape);
            root.Update();
            Assert.NotNull(Ui.Q("go-research-modal"));
        }

        [Fact]
        public void PanelShowsEveryNodeWithItsStateAndBuysAndRespecs()
        {
            ColourTokens.Grant(Shard, 200);
            OpenPanel();
            VisualElement board = Ui.Q("go-research-board");
            Assert.Equal(new[] { "LASER", "PRESS", "CRUSHER", "KICKBACK", "COMPLIANCE", "LOTTO", "IGNITER", "REFINERY", "RESEARCH" },
                Texts(board).Take(9));
            Assert.All(RefineryModCatalog.All, d => Assert.NotNull(board.Q("go-research-glyph-" + d.Id)));
            VisualElement card = Ui.Q("go-research-tip");

            // Sends a pointer-enter to the glyph and joins the tooltip card's texts with " | " so
            // that a whole card compares as one string.
            string Hover(string id)
            {
                Ui.Q("go-research-glyph-" + id).SendEvent(new PointerEnterEvent());
                return string.Join(" | ", Texts(card));
            }

            Assert.Equal("VALUE | ◇ 152 Shards | LASER FOCUS I | TIER I | APPLIES TO EVERY LASER"
                + " | Tighter beam: +0.15 added to every sellable rock's heat on\u00A0hit. | Hold left click to research",
                Hover(RefineryModCatalog.LaserFocus1));
            Assert.EndsWith("TIER II | APPLIES TO EVERY LASER | Two beams in one: another +0.15 heat on top of Laser Focus\u00A0I."
                + " | Locked · research LASER FOCUS I first", Hover(RefineryModCatalog.LaserFocus2));
            // The balance of 200 is 164 short of the igniter node's cost.
            Assert.EndsWith("Need 164 more Shards", Hover(RefineryModCatalog.IgniterHeat1));
            // The respec button stays hidden while nothing is owned.
            Assert.Equal(DisplayStyle.None, Ui.Q("go-research-respec").style.display.value);

            PadNav.FocusOn(board.Q("go-research-glyph-" + RefineryModCatalog.LaserFocus1));
            // A pad A press on the focused glyph buys it through the same path as the held mouse
            // click; 152 off 200 leaves 48.
            PadNav.PressA(0.35f);
            Assert.True(RefineryModState.IsOwned(RefineryModCatalog.LaserFocus1));
            Assert.Equal(48, ColourTokens.Balance(Shard));
            Assert.Equal("VALUE | OWNED | LASER FOCUS I", string.Join(" | ", Texts(card).Take(3)));
            Assert.Equal("Researched · always active on your refinery", Texts(card).Last());

            Click(Ui.Q("go-research-respec"));
            VisualElement confirm = Ui.Q("go-research-respec-confirm");
            // The refund is half of 152, which is 76, so the balance becomes 48 + 76 = 124.
            Assert.EndsWith("you get 76 Shards.", Texts(confirm)[1]);
            Click(confirm.Q<Button>());
            Assert.False(RefineryModState.IsOwned(RefineryModCatalog.LaserFocus1));
            Assert.Equal(124, ColourTokens.Balance(Shard));
            Assert.Equal(DisplayStyle.None, Ui.Q("go-research-respec").style.display.value);

            // The first child of the side element closes the whole modal.
            Click(Ui.Q("go-research-side")[0]);
            Assert.Null(Ui.Q("go-research-modal"));
        }
    }
}
