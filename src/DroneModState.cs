/*
 * Keeps which drone research nodes are owned as an array of ids under "drone_mods" → "owned" in
 * the current game's profile JSON. Reads go through Refresh, which rebuilds a set of ids only when
 * the array's reference or count changed or a write marked it invalid. Buy checks CanBuy, spends
 * tokens, appends the id, saves and raises Changed. Respec grants back half of each price, empties
 * the array, and can save and raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GraveyardOrbit;
using Newtonsoft.Json.Linq;

namespace GraveOverhaul
{
    // Owned Drone Research nodes live in a side table of the profile.
    public static class DroneModState
    {
        public const string RootKey = "drone_mods";
        /// <summary>
        /// Integer division: a price of 3 gives back 1, and a price of 1 gives 0 and is left out of
        /// the refund.
        /// </summary>
        public const int RefundDivisor = 2;
        /// <summary>
        /// Raised after a successful Buy or Respec, wrapped in SafeExec.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Ids from the profile array that are strings and known to the catalogue.
        /// </summary>
        private static readonly HashSet<string> OwnedCache = new HashSet<string>();
        /// <summary>
        /// The array and count last read; a different reference or a changed count forces a
        /// rebuild.
        /// </summary>
        private static JArray _cachedArray;
        private static int _cachedCount = -1;
        private static bool _cacheValid;

        public static bool IsOwned(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            // False whenever no game is loaded or the profile read failed.
            return Refresh() && OwnedCache.Contains(id);
        }

        public static IEnumerable<string> Owned()
        {
            if (!Refresh())
                return new string[0];
            // A copy, so a later refresh cannot change the collection while a caller iterates it.
            return new List<string>(OwnedCache);
        }

        /// <summary>
        /// Checks run in order and reason describes the first failure only. Each price entry is
        /// checked on its own against ColourTokens.
        /// </summary>
        public static bool CanBuy(string id, out string reason)
        {
            DroneModDef def = DroneModCatalog.Get(id);
            if (def == null)
            {
                reason = Loc.T("graveoverhaul.drone_research.buy_unknown", "Unknown research");
                return false;
            }
            if (GameState.I == null)
            {
                reason = Loc.T("graveoverhaul.drone_research.buy_no_game", "No game loaded");
                return false;
            }
            if (IsOwned(id))
            {
                reason = Loc.T("graveoverhaul.drone_research.buy_owned", "Owned");
                return false;
            }
            foreach (string parent in def.Parents)
            {
                if (!IsOwned(parent))
                {
                    reason = Loc.T("graveoverhaul.drone_research.buy_parent",
                        "Research the previous upgrade first");
                    return false;
                }
            }
            foreach (KeyValuePair<string, int> kv in def.Price)
            {
                if (!ColourTokens.CanAfford(kv.Key, kv.Value))
                {
                    reason = Loc.T("graveoverhaul.drone_research.buy_no_shards", "Not enough Shards");
                    return false;
                }
            }
            reason = null;
            return true;
        }

        public static bool Buy(string id)
        {
            if (!CanBuy(id, out string _))
                return false;

            var gs = GameState.I;
            // create: true adds the root object and owned array if the profile lacks them.
            JArray owned = OwnedArray(gs, create: true);
            if (owned == null)
                return false;

            foreach (KeyValuePair<string, int> kv in DroneModCatalog.Get(id).Price)
            {
                // On a failed spend the id is not added and the cache is marked stale; spends
                // already made in this loop stay spent.
                if (!ColourTokens.Spend(kv.Key, kv.Value))
                {
                    Plugin.Log.LogWarning($"Drone Research: spending {kv.Value} {kv.Key} for '{id}' failed part-way.");
                    _cacheValid = false;
                    return false;
                }
            }
            owned.Add(id);
            // Appending keeps the array reference and may not be the only change, so the cache is
            // marked stale explicitly.
            _cacheValid = false;
            gs.Save(quitSaving: false);
            GameState.LogEvent("DRONE RESEARCH BOUGHT — " + id);
            SafeExec.Run("Drone Research Changed handler", () => Changed?.Invoke());
            return true;
        }

        // Each stack's hand-back is rounded down.
        public static Dictionary<string, int> RefundFor(DroneModDef def)
        {
            var refund = new Dictionary<string, int>();
            if (def == null)
                return refund;
            foreach (KeyValuePair<string, int> kv in def.Price)
            {
                // Example: Extra Cargo Run II (10 gold, 4 blue) gives back 5 gold and 2 blue.
                int back = kv.Value / RefundDivisor;
                if (back > 0)
                    refund[kv.Key] = back;
            }
            return refund;
        }

        public static Dictionary<string, int> RefundFor(IEnumerable<string> ids)
        {
            var refund = new Dictionary<string, int>();
            if (ids == null)
                return refund;
            foreach (string id in ids)
            {
                // Unknown ids give a null def and an empty refund, so they add nothing; refunds
                // for the same token are summed, so both Hauler run nodes give 9 gold and 2 blue.
                foreach (KeyValuePair<string, int> kv in RefundFor(DroneModCatalog.Get(id)))
                {
                    int have;
                    refund.TryGetValue(kv.Key, out have);
                    refund[kv.Key] = have + kv.Value;
                }
            }
            return refund;
        }

        // Shards back for clearing every node.
        public static Dictionary<string, int> PreviewRefund(GameState gs)
        {
            // gs is only checked for null; the owned list itself is read from GameState.I.
            return gs == null ? new Dictionary<string, int>() : RefundFor(Owned());
        }

        public static bool CanRespec(GameState gs)
        {
            // Only the loaded game can be respecced, and only when it owns at least one known
            // node.
            return gs != null && gs == GameState.I && Owned().Any();
        }

        public static Dictionary<string, int> Respec(GameState gs, bool save = true)
        {
            var refund = new Dictionary<string, int>();
            if (gs == null || gs != GameState.I)
                return refund;
            // Taken from the cache, so unknown or non-string entries get no refund, though the
            // reset below clears them as well.
            List<string> ids = Owned().ToList();
            if (ids.Count == 0)
                return refund;
            var root = ProfileReflection.GetProfile(gs)?[RootKey] as JObject;
            if (root == null)
                return refund;

            // Tokens are granted before the list is cleared.
            refund = RefundFor(ids);
            foreach (KeyValuePair<string, int> kv in refund)
                ColourTokens.Grant(kv.Key, kv.Value);

            // A new array replaces the old one, which would also change the reference the cache
            // compares.
            root["owned"] = new JArray();
            _cacheValid = false;
            // Callers may pass false and save themselves.
            if (save)
                gs.Save(quitSaving: false);

            string shown = string.Join(", ",
                refund.Select(kv => kv.Value + " " + kv.Key));
            Plugin.Log.LogInfo($"Drone Research respec: {ids.Count} node(s) cleared, refunded {(shown.Length > 0 ? shown : "nothing")}.");
            GameState.LogEvent($"DRONE RESEARCH RESPEC — {ids.Count} nodes, {refund.Values.Sum()} shards back");
            SafeExec.Run("Drone Research Changed handler", () => Changed?.Invoke());
            return refund;
        }

        // We never hear about SaveData loading or a profile copying in, so revalidate on each read.
        private static bool Refresh()
        {
            // Revalidates against GameState.I and returns true when a game is loaded and its
            // profile was readable.
            JArray owned;
            try
            {
                owned = OwnedArray(GameState.I, create: false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Drone Research: reading owned list failed: {ex}");
                return false;
            }

            if (owned == null)
            {
                // With no owned array the cache is emptied only once, until an array appears.
                if (!_cacheValid || _cachedArray != null)
                {
                    OwnedCache.Clear();
                    _cachedArray = null;
                    _cachedCount = -1;
                    _cacheValid = true;
                }
                return GameState.I != null;
            }

            // Same array object and same length is treated as unchanged; this avoids a rebuild on
            // every read.
            if (_cacheValid && ReferenceEquals(owned, _cachedArray) && owned.Count == _cachedCount)
                return true;

            OwnedCache.Clear();
            foreach (JToken t in owned)
            {
                // Non-string entries and ids missing from the catalogue are ignored, but they stay
                // in the JSON.
                if (t.Type != JTokenType.String)
                    continue;
                string id = (string)t;
                if (DroneModCatalog.Get(id) != null)
                    OwnedCache.Add(id);
            }
            _cachedArray = owned;
            _cachedCount = owned.Count;
            _cacheValid = true;
            return true;
        }

        private static JArray OwnedArray(GameState gs, bool create)
        {
            // A null profile, including a null game, yields null without creating anything.
            JObject profile = ProfileReflection.GetProfile(gs);
            if (profile == null)
                return null;
            var root = profile[RootKey] as JObject;
            if (root == null)
            {
                // Without create, a missing root or a missing or non-array "owned" gives null.
                if (!create)
                    return null;
                root = new JObject { ["owned"] = new JArray() };
                profile[RootKey] = root;
            }
            var owned = root["owned"] as JArray;
            // A root whose "owned" is missing or not an array gets a fresh array when create is
            // set.
            if (owned == null && create)
            {
                owned = new JArray();
                root["owned"] = owned;
            }
            return owned;
        }
    }
}
