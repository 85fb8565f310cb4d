// Stand-in for the game's state, text, wallet, input, frame root and quota config. Plain game
// logic: the profile is a JSON object kept in a save file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GraveyardOrbit.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GraveyardOrbit
{
    public class GameState
    {
        public static GameState I { get; set; }

        private readonly string _path;
        private readonly JObject _profile;

        /// <summary>Loads the profile from the save file, or starts an empty one.</summary>
        public GameState(string savePath)
        {
            _path = savePath;
            _profile = File.Exists(savePath) ? JObject.Parse(File.ReadAllText(savePath)) : new JObject();
        }

        internal JObject ProfileObj => _profile;

        public int Money
        {
            get => (int?)_profile["money"] ?? 0;
            set => _profile["money"] = value;
        }

        public IEnumerable<DroneData> Drones =>
            (_profile["drones"] as JArray)?.OfType<JObject>().Select(j => new DroneData(j)).ToList()
            ?? new List<DroneData>();

        public void Save(bool quitSaving) => File.WriteAllText(_path, _profile.ToString());

        public static void LogEvent(string line) => Console.WriteLine("[event] " + line);
    }

    /// <summary>
    /// Text lookup: the English given by the caller unless a language table is loaded.
    /// </summary>
    public static class Loc
    {
        private static Dictionary<string, string> _table;

        public static bool IsEnglish => _table == null;
        public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

        /// <summary>Loads a language; a null table goes back to English.</summary>
        public static void Load(Dictionary<string, string> table, CultureInfo culture)
        {
            _table = table;
            Culture = table == null ? CultureInfo.InvariantCulture : culture;
        }

        public static string T(string key, string english) =>
            _table != null && _table.TryGetValue(key, out string text) ? text : english;

        public static string F(string key, string english, params (string name, object value)[] args)
        {
            string text = T(key, english);
            foreach (var (name, value) in args)
                text = text.Replace("{" + name + "}", Convert.ToString(value, Culture));
            return text;
        }

        public static (string, object) P(string name, object value) => (name, value);
    }

    /// <summary>Shard balances, kept in the live game's profile under "tokens".</summary>
    public static class ColourTokens
    {
        public static readonly string[] Wallet = { "tok_gold", "tok_blue", "tok_shard" };

        private static readonly Dictionary<string, (string name, string plural, string glyph, Color colour)> Kinds =
            new Dictionary<string, (string, string, string, Color)>
            {
                { "tok_gold", ("Gold Shard", "Gold Shards", "◆", MetaUi.Hex(0xF2C14E)) },
                { "tok_blue", ("Blue Shard", "Blue Shards", "◆", MetaUi.Hex(0x4A8CFF)) },
                { "tok_shard", ("Shard", "Shards", "◇", MetaUi.Hex(0xC9D3E8)) },
            };

        private static JObject Tokens(bool create)
        {
            JObject profile = GameState.I?.ProfileObj;
            if (profile != null && create && !(profile["tokens"] is JObject)) profile["tokens"] = new JObject();
            return profile?["tokens"] as JObject;
        }

        public static int Balance(string key) => (int?)Tokens(false)?[key] ?? 0;
        public static bool CanAfford(string key, int n) => Balance(key) >= n;

        public static void Grant(string key, int n)
        {
            JObject tokens = Tokens(true);
            if (tokens != null) tokens[key] = Balance(key) + n;
        }

        public static bool Spend(string key, int n)
        {
            if (!CanAfford(key, n)) return false;
            Grant(key, -n);
            return true;
        }

        public static string Name(string key) => Kinds.TryGetValue(key, out var k) ? k.name : key;
        public static string NamePlural(string key) => Kinds.TryGetValue(key, out var k) ? k.plural : key;
        public static string Glyph(string key) => Kinds.TryGetValue(key, out var k) ? k.glyph : "?";
        public static Color Colour(string key) => Kinds.TryGetValue(key, out var k) ? k.colour : Color.white;
    }

    /// <summary>Input for the current frame; GameRoot.Update ends the frame.</summary>
    public static class In
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool PadPresent;
        public static Vector2 PadRightStick;
        public static bool PadBoostHeld;
        public static bool PadBrakeHeld;
        public static bool LeftHeld;

        public static bool BackClaimed { get; private set; }

        public static void Press(KeyCode key) => Down.Add(key);
        public static bool KeyDown(KeyCode key) => Down.Contains(key);
        public static void ClaimBack() => BackClaimed = true;

        internal static void EndFrame()
        {
            Down.Clear();
            BackClaimed = false;
        }
    }

    public class GameRoot
    {
        private readonly PauseMenu _pause = new PauseMenu();

        public void Update()
        {
            // An Escape nothing else has claimed opens or closes the pause menu, unless the
            // handbook is showing.
            if (In.KeyDown(KeyCode.Escape) && !In.BackClaimed && !Handbook.Showing)
            {
                In.ClaimBack();
                _pause.IsOpen = !_pause.IsOpen;
            }
            In.EndFrame();
        }
    }

    public class QuotaDef
    {
        public string id;
        public string family;
        public int target;
        public int reward;
        public string rewardMeta;
        public int rewardMetaCount;
        private string _text;

        public bool IsFamily => family != null;

        public string text
        {
            get => Loc.T("data.quotas." + id + ".text", _text);
            set => _text = value;
        }
    }

    public static class QuotaCatalog
    {
        internal static readonly List<QuotaDef> Defs = new List<QuotaDef>();

        public static IEnumerable<QuotaDef> All => Defs;
        public static QuotaDef Get(string id) => Defs.FirstOrDefault(q => q.id == id);
    }

    public static class GameConfig
    {
        /// <summary>Reads the quota definitions; they are read once, however often Load runs.</summary>
        public static void Load()
        {
            if (QuotaCatalog.Defs.Count > 0) return;
            QuotaCatalog.Defs.AddRange(new[]
            {
                Family("laser", 150, 100, "Laser"),
                Family("laser", 400, 250, "Laser"),
                Family("laser", 1000, 600, "Laser"),
                Family("laser", 250, 150, "Laser"),
                Family("ballistics", 150, 100, "Cannon"),
                Family("drones", 400, 250, "Drones"),
                new QuotaDef { id = "fam_pulse_hard", family = "pulse", target = 1000, reward = 700, text = "Destroy 1,000 tiles with a Pulse" },
                new QuotaDef { id = "gold_16", target = 16, reward = 200, rewardMeta = "tok_gold", rewardMetaCount = 1, text = "Refine 16 gold ingots" },
                new QuotaDef { id = "cinnabar_16", target = 16, reward = 200, rewardMeta = "tok_blue", rewardMetaCount = 1, text = "Refine 16 cinnabar ingots" },
                new QuotaDef { id = "destroy_3000", target = 3000, reward = 300, text = "Destroy 3,000 tiles" },
                new QuotaDef { id = "ore_1500", target = 1500, reward = 150, text = "Sell 1,500 ore" },
                new QuotaDef { id = "ore_500", target = 500, reward = 60, text = "Sell 500 ore" },
            });
        }

        private static QuotaDef Family(string family, int target, int reward, string weapon)
        {
            string a = family == "drones" ? "" : "a ";
            return new QuotaDef
            {
                id = "fam_" + family + "_" + target, family = family, target = target, reward = reward,
                text = "Destroy " + target.ToString("n0", CultureInfo.InvariantCulture) + " tiles with " + a + weapon,
            };
        }
    }

    public static class StatCopy
    {
        /// <summary>Joins the last two words, so a line never ends on a single word.</summary>
        public static string NoWidow(string text)
        {
            int i = text.LastIndexOf(' ');
            return i < 0 ? text : text.Substring(0, i) + "\u00A0" + text.Substring(i + 1);
        }
    }
}
