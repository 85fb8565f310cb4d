using System;
using System.Collections.Generic;
using System.Linq;
using GraveyardOrbit;
using Newtonsoft.Json.Linq;

namespace GraveOverhaul
{
    // ───────────────────────────── Data ─────────────────────────────

    /// <summary>
    /// The fixed list of Refinery Research upgrades, hard-wired rather than loaded from a data file. Each machine
    /// kind has its own chain of nodes, so a Press upgrade never shows on the Laser's tree and vice versa.
    /// </summary>
    public static class RefineryModCatalog
    {
        /// <summary>
        /// These ids are what the save stores under "owned". Renaming one makes existing saves
        /// treat that upgrade as unknown, so it stops applying and no longer shows as owned.
        /// </summary>
        public const string LaserFocus1  = "laser_focus_1";
        public const string LaserFocus2  = "laser_focus_2";
        public const string IgniterHeat1 = "igniter_heat_1";
        public const string PressTemper1 = "press_temper_1";
        public const string PressTemper2 = "press_temper_2";
        public const string CrusherSpeed1 = "crusher_speed_1";
        public const string CrusherSpeed2 = "crusher_speed_2";
        public const string RebateSpeed1  = "rebate_speed_1";
        public const string RebateSpeed2  = "rebate_speed_2";
        public const string CutterSpeed1  = "cutter_speed_1";
        public const string CutterSpeed2  = "cutter_speed_2";
        public const string LottoSpeed1   = "lotto_speed_1";
        public const string LottoSpeed2   = "lotto_speed_2";

        /// <summary>
        /// Each kind's array is in tier order, and a node's Parents must name ids from the same
        /// chain. Ids must be unique across every kind, since ById is keyed on Id alone.
        /// </summary>
        private static readonly Dictionary<MachineKind, RefineryModDef[]> Nodes =
            new Dictionary<MachineKind, RefineryModDef[]>
        {
            { MachineKind.Press, new[]
            {
                // Brick Press values are flat additions to the press ratio, but the tree still
                // shows them as percentages, so 0.15 reads as "+15%".
                new RefineryModDef(PressTemper1, MachineKind.Press,
                    "BRICK PRESS I",
                    "The board grinds flatter: +0.15 added to every rock's press ratio on hit.",
                    col: 0, row: 0, parents: null,
                    price: new Dictionary<string, int> { { Plugin.ShardId, 167 } },
                    value: 0.15f),
                new RefineryModDef(PressTemper2, MachineKind.Press,
                    "BRICK PRESS II",
                    "Harder again: +0.22 press ratio on hit, on top of Brick Press I.",
                    col: 1, row: 0, parents: new[] { PressTemper1 },
                    price: new Dictionary<string, int> { { Plugin.ShardId, 315 } },
                    value: 0.22f),
            } },

            { MachineKind.Crusher, new[]
            {
                new RefineryModDef(CrusherSpeed1, MachineKind.Crusher,
                    "CRUSHER RATE I",
                    "The ram hits faster: +10% crush rate.",
                    col: 0, row: 0, parents: null,
                    price: new Dictionary<string, int> { { Plugin.ShardId, 97 } },
                    value: 0.10f),
                new RefineryModDef(CrusherSpeed2, MachineKind.Crusher,
                    "CRUSHER RATE II",
                    "Ram it harder: another +12% crush rate on top of Crusher Rate I.",
                    col: 1, row: 0, parents: new[] { CrusherSpeed1 },
                    price: new Dictionary<string, int> { { Plugin.ShardId, 112 } },
                    value: 0.12f),
            } },

            { MachineKind.Rebate, new[]
            {
                new RefineryModDef(RebateSpeed1, MachineKind.Rebate,
                    "REBATE RATE I",
                    "Quicker joints: +10% rebate rate.",
                    col: 0, row: 0, parents: null,
                    price: new Dictionary<string, int> { { Plugin.ShardId, 97 } },
                    value: 0.10f),
                new RefineryModDef(RebateSpeed2, MachineKind.Rebate,
                    "REBATE RATE II",
                    "Tighter joints: another +12% rebate rate on top of Rebate Rate I.",
                    col: 1, row: 0, parents: new[] { RebateSpeed1 },
                    price: new Dictionary<string, int> { { Plugin.ShardId, 112 } },
                    value: 0.12f),
            } },

            { MachineKind.Cutter, new[]
            {
                new RefineryModDef(CutterSpeed1, MachineKind.Cutter,
                    "COMPLIANCE RATE I",
                    "Steadier shears: +10% compliance rate.",
                    col: 0, row: 0, parents: null,
                    price: new Dictionary<string, int> { { Plugin.ShardId, 97 } },
                    value: 0.10f),
                new RefineryModDef(CutterSpeed2, MachineKind.Cutter,
                    "COMPLIANCE RATE II",
                    "Cleaner cuts: another +12% compliance rate on top of Compliance Rate I.",
                    col: 1, row: 0, parents: new[] { CutterSpeed1 },
                    price: new Dictionary<string, int> { { Plugin.ShardId, 112 } },
                    value: 0.12f),
            } },

            { MachineKind.Lotto, new[]
            {
                new RefineryModDef(LottoSpeed1, MachineKind.Lotto,
                    "LOTTO SPEED I",
                    "Faster decisions: +8% Lotto rate.",
                    col: 0, row: 0, parents: null,
                    price: new Dictionary<string, int> { { Plugin.ShardId, 152 } },
                    value: 0.08f),
                new RefineryModDef(LottoSpeed2, MachineKind.Lotto,
                    "LOTTO SPEED II",
                    "Faster still: another +10% Lotto rate on top of Lotto Speed I.",
                    col: 1, row: 0, parents: new[] { LottoSpeed1 },
                    price: new Dictionary<string, int> { { Plugin.ShardId, 101 } },
                    value: 0.10f),
            } },

            { MachineKind.Laser, new[]
            {
                new RefineryModDef(LaserFocus1, MachineKind.Laser,
                    "LASER FOCUS I",
                    "Tighter beam: +0.15 added to every sellable rock's heat on hit.",
                    col: 0, row: 0, parents: null,
                    price: new Dictionary<string, int> { { Plugin.ShardId, 152 } },
                    value: 0.15f),
                new RefineryModDef(LaserFocus2, MachineKind.Laser,
                    "LASER FOCUS II",
                    "Two beams in one: another +0.15 heat on top of Laser Focus I.",
                    col: 1, row: 0, parents: new[] { LaserFocus1 },
                    price: new Dictionary<string, int> { { Plugin.ShardId, 352 } },
                    value: 0.15f),
            } },

            { MachineKind.Tagger, new[]
            {
                // Applies only to tagged rocks, and is added in the same laser patch as Laser
                // Focus.
                new RefineryModDef(IgniterHeat1, MachineKind.Tagger,
                    "IGNITER HEAT I",
                    "Hotter flame: +0.26 added to a held rock's heat on hit.",
                    col: 0, row: 0, parents: null,
                    price: new Dictionary<string, int> { { Plugin.ShardId, 364 } },
                    value: 0.26f),
            } },
        };

        /// <summary>
        /// Sets the arm order in the tree and the order of All. A kind that has nodes but is
        /// missing here is left out of All and ById as well, so its ids read as unknown everywhere.
        /// </summary>
        private static readonly MachineKind[] KindOrder =
        {
            MachineKind.Laser, MachineKind.Press, MachineKind.Crusher, MachineKind.Rebate, MachineKind.Cutter, MachineKind.Lotto, MachineKind.Tagger,
        };

        private static readonly List<RefineryModDef> AllList = KindOrder
            .Where(Nodes.ContainsKey)
            .SelectMany(k => Nodes[k]).ToList();

        /// <summary>
        /// ToDictionary throws on a duplicate Id, which fails this class's static initialisation
        /// and every later use of the catalog.
        /// </summary>
        private static readonly Dictionary<string, RefineryModDef> ById = AllList.ToDictionary(d => d.Id);

        /// <summary>
        /// True for the machines whose boosts are throughput RATES rather than per-hit values. Shared by the
        /// tree's node shapes and its value formatting, so both treat the same machines as rate machines.
        /// </summary>
        public static bool IsRateKind(MachineKind kind)
        {
            // Keep this in step with the rate multiplier. Only these kinds get a multiplier above
            // 1, a square node and percentage text.
            return kind == MachineKind.Crusher || kind == MachineKind.Rebate || kind == MachineKind.Cutter || kind == MachineKind.Lotto;
        }

        public static IReadOnlyList<RefineryModDef> All => AllList;

        /// <summary>Machine kinds that have at least one node, in display order. Drives the tree's arms.</summary>
        public static IEnumerable<MachineKind> Kinds => KindOrder.Where(Nodes.ContainsKey);

        /// <summary>The node with this id, or null. Null is the save-safety contract for everything below.</summary>
        public static RefineryModDef Get(string id)
        {
            // Dictionary lookups throw on a null key, so null and empty ids are answered before
            // the lookup.
            return string.IsNullOrEmpty(id) ? null : (ById.TryGetValue(id, out RefineryModDef d) ? d : null);
        }

        /// <summary>A machine's upgrade chain in tier order, for the tree UI to lay out.</summary>
        public static IReadOnlyList<RefineryModDef> For(MachineKind kind)
        {
            // An empty array for kinds without nodes lets callers loop without a null check.
            return Nodes.TryGetValue(kind, out RefineryModDef[] defs) ? defs : new RefineryModDef[0];
        }
    }

    // ─────────────────────────── Persisted state ───────────────────────────

    /// <summary>
    /// The owned-upgrade list, stored under the profile's "refinery_mods" key: a save that never has the key reads
    /// as "nothing researched". Ids this build doesn't recognise are kept on disk but ignored by everything here.
    /// </summary>
    public static class RefineryModState
    {
        /// <summary>
        /// Changing this key orphans every upgrade already saved under the old one.
        /// </summary>
        public const string RootKey = "refinery_mods";

        // The owned array last read, so repeated queries don't rebuild the owned set.
        private static JArray _cachedArray;
        /// <summary>
        /// Starts false so the first query always reads the profile.
        /// </summary>
        private static bool _cacheValid;

        /// <summary>Fires after a successful purchase or respec.</summary>
        public static event Action Changed;

        /// <summary>True when the node is owned in the loaded profile.</summary>
        public static bool IsOwned(string id)
        {
            // Refresh must run before OwnedCache is read. When it fails or no game is loaded,
            // nothing counts as owned.
            return !string.IsNullOrEmpty(id) && Refresh() && OwnedCache.Contains(id);
        }

        /// <summary>Owned ids. Unknown ids are filtered out, so callers can iterate Get(id) safely.</summary>
        public static IEnumerable<string> Owned()
        {
            // A copy, so callers iterating the result are not disturbed when a later Refresh
            // clears and refills the cache.
            return Refresh() ? new List<string>(OwnedCache) : new string[0];
        }

        /// <summary>
        /// Cheap pre-check for button states (disabled + reason tooltip): whether Buy(id) would go through right
        /// now. reason is the translated text of why not, or null.
        /// </summary>
        public static bool CanBuy(string id, out string reason)
        {
            // The checks run in this order, so the reason shown is the first rule that fails:
            // unknown id, no game, already owned, missing parent, then cost.
            RefineryModDef def = RefineryModCatalog.Get(id);
            if (def == null) { reason = Loc.T("graveoverhaul.research.buy_unknown", "Unknown research"); return false; }
            if (GameState.I == null) { reason = Loc.T("graveoverhaul.research.buy_no_game", "No game loaded"); return false; }
            if (IsOwned(id)) { reason = Loc.T("graveoverhaul.research.buy_owned", "Owned"); return false; }
            foreach (string parent in def.Parents)
            {
                if (!IsOwned(parent)) { reason = Loc.T("graveoverhaul.research.buy_parent", "Research the previous upgrade first"); return false; }
            }
            foreach (KeyValuePair<string, int> cost in def.Price)
            {
                if (!ColourTokens.CanAfford(cost.Key, cost.Value)) { reason = Loc.T("graveoverhaul.research.buy_no_shards", "Not enough Shards"); return false; }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Pays the cost, records the unlock and saves. Returns false — and records nothing — when CanBuy would,
        /// or when a cost can't be spent.
        /// </summary>
        public static bool Buy(string id)
        {
            // Same rules as the button state, so a purchase the button would refuse is refused
            // here too.
            if (!CanBuy(id, out _)) return false;
            GameState gs = GameState.I;
            // Creates the root and array if missing, before any cost is spent. This is null only
            // when there is no profile.
            JArray owned = OwnedArray(gs, true);
            if (owned == null) return false;

            // Spend first, record second: if a cost is somehow unpayable the unlock is never granted.
            foreach (KeyValuePair<string, int> cost in RefineryModCatalog.Get(id).Price)
            {
                if (ColourTokens.Spend(cost.Key, cost.Value))
                {
                    continue;
                }
                Plugin.Log.LogWarning($"Refinery Research: spending {cost.Value} {cost.Key} for '{id}' failed part-way.");
                // Creating the root above may have changed the profile, so the next query re-reads
                // it.
                _cacheValid = false;
                return false;
            }

            owned.Add(id);
            // The count check in Refresh would also see the new entry. Clearing the flag makes the
            // rebuild unconditional.
            _cacheValid = false;
            gs.Save(false);
            GameState.LogEvent($"REFINERY RESEARCH BOUGHT — {id}");
            // The handlers run only after the unlock is recorded and saved, so nothing they do can
            // undo the purchase.
            SafeExec.Run("Refinery Research Changed handler", () =>
            {
                Changed?.Invoke();
            });
            return true;
        }

        /// <summary>Shard refund for one node: half of each cost, rounded down per cost item.</summary>
        public const int RefundDivisor = 2;

        /// <summary>Half (rounded down per cost item) of a node's own price.</summary>
        public static Dictionary<string, int> RefundFor(RefineryModDef def)
        {
            var back = new Dictionary<string, int>();
            // An unknown id has no def, which is how the list overload skips unknown ids.
            if (def == null) return back;
            foreach (KeyValuePair<string, int> cost in def.Price)
            {
                // Integer division rounds down: 167 gives 83, 97 gives 48, 315 gives 157.
                int half = cost.Value / RefundDivisor;
                // A cost of 1 halves to 0 and is left out, so no currency appears in the refund
                // with a zero amount.
                if (half > 0)
                    back[cost.Key] = half;
            }
            return back;
        }

        /// <summary>Sum of <see cref="RefundFor(RefineryModDef)"/> over the given ids. Unknown ids refund nothing.</summary>
        public static Dictionary<string, int> RefundFor(IEnumerable<string> ids)
        {
            var total = new Dictionary<string, int>();
            if (ids == null) return total;
            foreach (string id in ids)
            {
                foreach (KeyValuePair<string, int> kv in RefundFor(RefineryModCatalog.Get(id)))
                {
                    total.TryGetValue(kv.Key, out int prev);
                    total[kv.Key] = prev + kv.Value;
                }
            }
            return total;
        }

        /// <summary>
        /// What a respec would hand back right now, per currency tag — the number the confirmation dialog shows.
        /// Does not check <see cref="CanRespec"/>.
        /// </summary>
        public static Dictionary<string, int> PreviewRefund(GameState gs)
        {
            // The refund is taken from the loaded game's owned list; gs is only checked for null.
            return gs == null ? new Dictionary<string, int>() : RefundFor(Owned());
        }

        /// <summary>True only against the live loaded game and at least one owned node. The button's eligibility rule.</summary>
        public static bool CanRespec(GameState gs)
        {
            // Uses reference equality with GameState.I, so a state object other than the loaded
            // game is never respecced.
            return gs != null && gs == GameState.I && Owned().Any();
        }

        /// <summary>
        /// Clears every Refinery Research upgrade and hands back HALF of what the cleared nodes cost.
        /// Returns what was granted, so the caller (and the log) can show the player exactly what came back.
        /// </summary>
        public static Dictionary<string, int> Respec(GameState gs, bool save = true)
        {
            var refund = new Dictionary<string, int>();
            if (gs == null || gs != GameState.I) return refund;

            // Snapshot the ids before the array is replaced below.
            var ids = Owned().ToList();
            if (ids.Count == 0) return refund;

            // Read without creating anything. With no root there is nothing to clear, and nothing
            // is granted.
            JObject state = ProfileReflection.GetProfile(gs)?[RootKey] as JObject;
            if (state == null) return refund;

            // Owned() filters unknown ids, so only upgrades this build knows are refunded.
            refund = RefundFor(ids);
            foreach (KeyValuePair<string, int> kv in refund)
            {
                // The refund is granted before the list is cleared.
                ColourTokens.Grant(kv.Key, kv.Value);
            }

            // A fresh array replaces the old one. This also drops any unknown ids that were kept
            // on disk, and gives Refresh a new array reference to notice.
            state["owned"] = new JArray();
            _cacheValid = false;
            // With save = false the cleared list is only in memory until the caller saves.
            if (save) gs.Save(false);

            string line = string.Join(", ", refund.Select(kv => kv.Value + " " + kv.Key));
            Plugin.Log.LogInfo($"Refinery Research respec: {ids.Count} node(s) cleared, refunded {(line.Length > 0 ? line : "nothing")}.");
            // All currencies are summed into one number here, labelled as shards.
            GameState.LogEvent($"REFINERY RESEARCH RESPEC — {ids.Count} nodes, {refund.Values.Sum()} shards back");
            SafeExec.Run("Refinery Research Changed handler", () =>
            {
                Changed?.Invoke();
            });
            return refund;
        }

        // Known owned ids from the cached array, and that array's count when it was read.
        private static readonly HashSet<string> OwnedCache = new HashSet<string>();
        /// <summary>
        /// -1 never matches a real count, so the first non-null array always rebuilds the set.
        /// </summary>
        private static int _cachedCount = -1;

        /// <summary>
        /// Rebuilds the owned set when the profile's array has changed (a different array, or a different count).
        /// Returns false when the read failed or there is no game at all.
        /// </summary>
        private static bool Refresh()
        {
            JArray array;
            // The read path never creates keys, so querying ownership leaves the profile
            // unchanged.
            try { array = OwnedArray(GameState.I, false); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Refinery Research: reading owned list failed: {e}");
                return false;
            }

            if (array == null)
            {
                // No key / no game right now: report the vanilla state.
                if (!_cacheValid || _cachedArray != null) { OwnedCache.Clear(); _cachedArray = null; _cachedCount = -1; _cacheValid = true; }
                // A loaded game with no key is a valid "nothing owned". False comes back only when
                // there is no game.
                return GameState.I != null;
            }

            // A different array object or a changed count forces a rebuild. Buy and Respec also
            // clear _cacheValid directly.
            if (_cacheValid && array == _cachedArray && array.Count == _cachedCount)
            {
                return true;
            }

            OwnedCache.Clear();
            foreach (JToken token in array)
            {
                // Non-string entries and ids missing from the catalog are skipped, so Owned() only
                // yields ids that Get resolves.
                if (token.Type == JTokenType.String)
                {
                    string id = (string)token;
                    if (RefineryModCatalog.Get(id) != null) OwnedCache.Add(id);
                }
            }
            _cachedArray = array;
            _cachedCount = array.Count;
            _cacheValid = true;
            return true;
        }

        /// <summary>
        /// The owned-ids array inside the profile, or null when the profile/root/array isn't there.
        /// <paramref name="create"/> materialises root + array for the purchase write path only; create=false stays
        /// strictly non-mutating.
        /// </summary>
        private static JArray OwnedArray(GameState gs, bool create)
        {
            JObject profile = ProfileReflection.GetProfile(gs);
            if (profile == null) return null;

            JObject state = profile[RootKey] as JObject;
            if (state == null)
            {
                if (!create) return null;
                // A new root always gets an empty owned array with it.
                state = new JObject { ["owned"] = new JArray() };
                profile[RootKey] = state;
            }

            // A value under "owned" that is not an array reads as null. The write path replaces it
            // with an empty array.
            JArray array = state["owned"] as JArray;
            if (array == null && create)
            {
                array = new JArray();
                state["owned"] = array;
            }
            return array;
        }
    }
}
