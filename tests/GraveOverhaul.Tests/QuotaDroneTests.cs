/*
 * Checks the rebalanced quota targets and texts, drone buy, level, scrap and repair prices, the
 * price rounding, the startup probe log, the role blurbs, and Drone Research with its bay panel.
 * Each test sets up its state through inherited members such as LoadSave, SavePath, StartLog,
 * Click and Texts. DroneJson and Load turn drone levels and other profile keys into a save.
 * Several tests reload partway through and then check what the fresh state reads back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GraveOverhaul.Tests
{
    /// <summary>The quota rebalance, drone prices and blurbs, and Drone Research.</summary>
    public class QuotaDroneTests : GameTest
    {
        /// <summary>
        /// Builds one drone as the save holds it. It is always named Ada, the role and each dial
        /// name are lower-cased, and levels form an object keyed by dial, so (DroneDial.Speed, 2)
        /// becomes "speed": 2.
        /// </summary>
        private static JObject DroneJson(DroneRole role, bool knockedOut, params (DroneDial dial, int level)[] levels) =>
            new JObject
            {
                ["name"] = "Ada",
                ["role"] = role.ToString().ToLowerInvariant(),
                ["knockedOut"] = knockedOut,
                ["levels"] = new JObject(levels.Select(l => new JProperty(l.dial.ToString().ToLowerInvariant(), l.level))),
            };

        /// <summary>Loads a save holding these drones and this profile's other keys.</summary>
        private void Load(JObject profile, params JObject[] drones)
        {
            // Writes the drones into the caller's own profile object, replacing any drones key it
            // had, before the save is loaded.
            profile["drones"] = new JArray(drones);
            LoadSave(profile);
        }

        // ---------- quotas ----------

        [Fact]
        public void ConfigLoadRebalancesTheQuotasOnce()
        {
            GameConfig.Load();
            (int, string) Family(string id) => (QuotaCatalog.Get(id).target, QuotaCatalog.Get(id).text);
            // The expected targets are twice the figure in the ids fam_laser_1000,
            // fam_ballistics_150 and fam_drones_400, while fam_laser_250 keeps its 250. The
            // English texts print the new target with a comma group separator.
            Assert.Equal((2000, "Destroy 2,000 tiles with a Laser"), Family("fam_laser_1000"));
            Assert.Equal((300, "Destroy 300 tiles with a Cannon"), Family("fam_ballistics_150"));
            Assert.Equal((800, "Destroy 800 tiles with Drones"), Family("fam_drones_400"));
            Assert.Equal((250, "Destroy 250 tiles with a Laser"), Family("fam_laser_250"));
            Assert.Equal((1000, "Destroy 1,000 tiles with a Pulse"), Family("fam_pulse_hard"));
            Assert.Equal((2, 2), (QuotaCatalog.Get("gold_16").rewardMetaCount, QuotaCatalog.Get("cinnabar_16").rewardMetaCount));
            Assert.Equal((450, 250, 60), (QuotaCatalog.Get("destroy_3000").reward, QuotaCatalog.Get("ore_1500").reward,
                QuotaCatalog.Get("ore_500").reward));
        }

        [Fact]
        public void InAnotherLanguageTheOldTargetInTheTextIsSwapped()
        {
            // A cloned invariant culture with a dot as group separator, so "1.000" reads as a
            // grouped thousand.
            var dotted = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            dotted.NumberFormat.NumberGroupSeparator = ".";
            string Shown(string id, string translated)
            {
                // Each call loads a single translated text for the quota under the dotted culture
                // and reads it back through QuotaCatalog.
                Loc.Load(new Dictionary<string, string> { ["data.quotas." + id + ".text"] = translated }, dotted);
                return QuotaCatalog.Get(id).text;
            }

            // The old 1,000 is found in the dotted, comma-grouped and ungrouped forms, and each is
            // swapped for 2,000 written in that same form. The ore_500 text comes back as
            // translated.
            Assert.Equal("Zerstöre 2.000 Kacheln", Shown("fam_laser_1000", "Zerstöre 1.000 Kacheln"));
            Assert.Equal("Zerstöre 2,000 Kacheln", Shown("fam_laser_1000", "Zerstöre 1,000 Kacheln"));
            Assert.Equal("Zerstöre 2000 Kacheln", Shown("fam_laser_1000", "Zerstöre 1000 Kacheln"));
            Assert.Equal("Verkaufe 500 Erz", Shown("ore_500", "Verkaufe 500 Erz"));
        }

        // ---------- drone prices ----------

        [Fact]
        public void DronePricesRepairAndScrapFollowTheModdedTables()
        {
            // Buy prices in the order of DroneCatalog.Roles.
            Assert.Equal(new[] { 600, 900, 1200 }, DroneCatalog.Roles.Select(r => DroneEconomy.BuyPrice(r).Money));
            // Far into the game, levels are still priced at progress 0.
            RefineryLine.Board = new RefineryLine(3);
            // A knocked-out hauler at speed 2 and hold 2; the same json is loaded into the save
            // below.
            JObject json = DroneJson(DroneRole.Hauler, true, (DroneDial.Speed, 2), (DroneDial.Hold, 2));
            var hauler = new DroneData(json);
            // At the same level, hold costs half of speed here: 175 against 350.
            Assert.Equal((350, 175), (DroneEconomy.LevelPrice(hauler, DroneDial.Speed).Money,
                DroneEconomy.LevelPrice(hauler, DroneDial.Hold).Money));
            // Spent 900 + 100 + 250 + 50 + 125: scrap is 60% of it, repair 20% of 900 and 5% of 525.
            Assert.Equal(855, DroneEconomy.ScrapValue(hauler));
            // Asked with no drone, the repair price is 250, which differs from this hauler's own
            // figure used below.
            Assert.Equal(250, DroneEconomy.RepairPrice().Money);

            // The hauler's repair comes to 180 + 26.25, shown and charged as 206, so $205 is one
            // short.
            Load(new JObject { ["money"] = 205 }, json);
            Assert.False(DroneEconomy.CanRepair(hauler));
            GameState.I.Money = 206;
            Assert.True(DroneEconomy.CanRepair(hauler));
            // The bay is bound after the money changes, and its repair button shows the 206.
            var bay = new DroneBayScreen();
            bay.BindInto(Ui);
            Assert.Contains("REPAIR · $206", Texts(Ui.Q("drone-bay")));
            // Repair takes the whole 206, leaving 0, and clears the knocked-out flag.
            Assert.True(DroneEconomy.Repair(hauler));
            Assert.Equal(0, GameState.I.Money);
            Assert.False(hauler.KnockedOut);
        }

        [Fact]
        public void GrowMoneyRoundsToTheNearestStepAndKeepsFreeFree()
        {
            // The expected values fit a step of 50. 130 goes up to 150, and 10 goes to 50 rather
            // than 0. The ties 125 and 175 go to the even multiples 100 and 200, and 0 and -5 both
            // give 0.
            Assert.Equal(new[] { 150, 50, 100, 200, 0, 0 },
                new[] { 130, 10, 125, 175, 0, -5 }.Select(DroneEconomy.GrowMoney));
        }

        [Fact]
        public void StartProbeLogsEachRoleWithFiguresEqualToTheWantedOnes()
        {
            // Carriage returns are dropped so the \n in the pattern also matches a log written
            // with Windows line ends. Each role needs its probe line followed by two lines holding
            // total=.
            foreach (DroneRole role in DroneCatalog.Roles)
                Assert.Matches("DroneEconomy probe " + role + @": buy=\d+ \(want \d+\)\n(.*total=.*\n){2}", StartLog.Replace("\r", ""));
            // Takes every figure written as =N or >N, with or without a space, before (want M).
            MatchCollection figures = Regex.Matches(StartLog, @"[=>](\d+) ?\(want (\d+)\)");
            // Three roles, each with one buy figure and four figures on each of its two total
            // lines: 3 × 9 = 27.
            Assert.Equal(3 * (1 + 2 * 4), figures.Count);
            // Each logged figure must equal the figure it wants.
            Assert.All(figures, f => Assert.Equal(f.Groups[2].Value, f.Groups[1].Value));
        }

        [Fact]
        public void MinerAndHaulerBlurbsAreReplacedAndOthersKept()
        {
            // Miner and hauler blurbs are checked only at their start, while the seeker's whole
            // blurb must be kept.
            Assert.StartsWith("Breaks tiles near the ship", DroneCatalog.RoleBlurbEnglish(DroneRole.Miner));
            Assert.StartsWith("Fetches ore left lying. As a Mule", DroneCatalog.RoleBlurbEnglish(DroneRole.Hauler));
            Assert.Equal("Pings for rare ore nearby.", DroneCatalog.RoleBlurbEnglish(DroneRole.Seeker));
        }

        // ---------- Drone Research ----------

        [Fact]
        public void DroneResearchIsBoughtInGoldAndBlueAndSaved()
        {
            // Grants 18 gold and 3 blue. The balances below show that hauler_runs_1 costs 8 gold,
            // and hauler_runs_2 costs 10 gold and 4 blue.
            ColourTokens.Grant("tok_gold", 18);
            ColourTokens.Grant("tok_blue", 3);
            // hauler_runs_2 needs hauler_runs_1 owned first, and CanBuy gives the reason through
            // its out string.
            Assert.False(DroneModState.CanBuy(DroneModCatalog.HaulerRuns2, out string why));
            Assert.Equal("Research the previous upgrade first", why);
            Assert.True(DroneModState.Buy(DroneModCatalog.HaulerRuns1));
            // Bought in order it still fails: 3 blue is one short of the 4 it costs.
            Assert.False(DroneModState.Buy(DroneModCatalog.HaulerRuns2));
            Assert.Equal((10, 3), (ColourTokens.Balance("tok_gold"), ColourTokens.Balance("tok_blue")));
            ColourTokens.Grant("tok_blue", 1);
            Assert.True(DroneModState.Buy(DroneModCatalog.HaulerRuns2));

            // A game state read afresh from SavePath shows that both upgrades and the spent
            // balances were saved.
            GameState.I = new GameState(SavePath);
            Assert.Equal(new[] { "hauler_runs_1", "hauler_runs_2" }, DroneModState.Owned().OrderBy(id => id));
            Assert.Equal((0, 0), (ColourTokens.Balance("tok_gold"), ColourTokens.Balance("tok_blue")));
            // An owned upgrade cannot be bought again, and the reason is Owned.
            Assert.False(DroneModState.CanBuy(DroneModCatalog.HaulerRuns1, out why));
            Assert.Equal("Owned", why);
        }

        [Fact]
        public void OwnedDroneResearchWidensTheMinerAddsBankRunsAndQuickensTheSeeker()
        {
            var hauler = new DroneData(DroneJson(DroneRole.Hauler, false, (DroneDial.Speed, 6), (DroneDial.Hold, 6)));
            // Without research: a miner radius of 300, 2 bank runs for a speed 6, hold 6 hauler,
            // and a seeker ping of 5.
            Assert.Equal((300f, 2, 5f), (DroneCatalog.MinerWorkRadius, DroneCatalog.BankRuns(hauler), DroneCatalog.SeekerPingSecs));
            // hauler_runs_1 alone raises the runs to 3.
            Load(new JObject { ["drone_mods"] = new JObject { ["owned"] = new JArray("hauler_runs_1") } });
            Assert.Equal(3, DroneCatalog.BankRuns(hauler));
            // Owning every upgrade in DroneModCatalog.All gives radius 400, 4 runs and a ping of
            // 4.
            Load(new JObject { ["drone_mods"] = new JObject { ["owned"] = new JArray(DroneModCatalog.All.Select(d => d.Id)) } });
            Assert.Equal((400f, 4, 4f), (DroneCatalog.MinerWorkRadius, DroneCatalog.BankRuns(hauler), DroneCatalog.SeekerPingSecs));
        }

        [Fact]
        public void BayResearchKeyOpensThePanelWhichRespecsAndClosesWithTheBay()
        {
            var owned = new JObject { ["owned"] = new JArray("hauler_runs_1", "hauler_runs_2") };
            Load(new JObject { ["drone_mods"] = owned });
            var bay = new DroneBayScreen();
            // Binding the bay twice must still leave exactly one RESEARCH key in the header.
            bay.BindInto(Ui);
            bay.BindInto(Ui);
            VisualElement header = Ui.Q("bay-header");
            Assert.Single(Texts(header), "RESEARCH");

            // Clicks the button inside the header's research key.
            void Open() => Click(header.Q("go-drone-research-key").Q<Button>());
            Open();
            VisualElement modal = Ui.Q("go-drone-research-modal");
            // The modal hangs under the drone bay element.
            Assert.Same(Ui.Q("drone-bay"), modal.parent);
            VisualElement board = Ui.Q("go-research-board");
            // The board opens with the three role headings and a DRONE one.
            Assert.Equal(new[] { "MINER", "HAULER", "SEEKER", "DRONE" }, Texts(board).Take(4));
            Assert.All(DroneModCatalog.All, d => Assert.NotNull(board.Q("go-research-glyph-" + d.Id)));

            // Respec takes two clicks, the second on the confirm button.
            Click(Ui.Q("go-research-respec"));
            Click(Ui.Q("go-research-respec-confirm").Q<Button>());
            Assert.Empty(DroneModState.Owned());
            // The refund of 9 gold and 2 blue matches half of the 18 gold and 4 blue that buying
            // these two upgrades costs in the test above.
            Assert.Equal((9, 2), (ColourTokens.Balance("tok_gold"), ColourTokens.Balance("tok_blue")));
            // The save file is written at once, with an empty owned list.
            Assert.Empty(JObject.Parse(File.ReadAllText(SavePath))["drone_mods"]["owned"]);

            // Closing repaints the open bay, which now shows the drone added meanwhile.
            Load(new JObject(), DroneJson(DroneRole.Miner, false));
            // Loading a drone alone does not repaint the open bay, so its list is still empty.
            Assert.Empty(Texts(Ui.Q("bay-list")));
            // The Escape press takes effect in the GameRoot update that follows.
            In.Press(KeyCode.Escape);
            new GameRoot().Update();
            Assert.Null(Ui.Q("go-drone-research-modal"));
            Assert.Equal(new[] { "Ada · Miner" }, Texts(Ui.Q("bay-list")));

            Open();
            // Rebinding the bay while the modal is open removes the modal; the header is then
            // looked up again before the next Open.
            bay.BindInto(Ui);
            Assert.Null(Ui.Q("go-drone-research-modal"));
            header = Ui.Q("bay-header");
            Open();
            // Hiding the bay also closes an open modal.
            bay.Hide();
            Assert.Null(Ui.Q("go-drone-research-modal"));
        }
    }
}
