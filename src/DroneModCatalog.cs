/*
 * Defines the drone research nodes: for each role, a fixed set of upgrades with a grid position,
 * prerequisite ids, a shard price and a numeric effect value. At type initialisation they are
 * flattened into one list in role display order and indexed by id. Lookups return null or an empty
 * array for unknown input. OwnedValue asks DroneModState which ids are owned and sums their
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using GraveyardOrbit;

namespace GraveOverhaul
{
    /// <summary>
    /// One research node. All data is fixed at construction; only the display texts are looked up
    /// on each read.
    /// </summary>
    public sealed class DroneModDef : IResearchNode
    {
        public string Id { get; }
        public DroneRole Role { get; }
        public int Col { get; }
        public int Row { get; }
        public string[] Parents { get; }
        public Dictionary<string, int> Price { get; }
        public float Value { get; }

        private readonly string _nameKey;
        private readonly string _nameEnglish;
        private readonly string _descKey;
        private readonly string _descEnglish;

        internal DroneModDef(string id, DroneRole role, string name, string desc, int col, int row,
            string[] parents, Dictionary<string, int> price, float value)
        {
            Id = id;
            Role = role;
            Col = col;
            Row = row;
            // Null parents or price become empty, so callers can loop over them without null
            // checks.
            Parents = parents ?? new string[0];
            Price = price ?? new Dictionary<string, int>();
            Value = value;
            // Localisation keys are derived from the id, and the English text passed in is the
            // fallback for Loc.T.
            _nameKey = "graveoverhaul.drone_research." + id + ".name";
            _nameEnglish = name;
            _descKey = "graveoverhaul.drone_research." + id + ".desc";
            _descEnglish = desc;
        }

        /// <summary>
        /// Looked up again on every read, so a change in language shows without rebuilding the
        /// node.
        /// </summary>
        public string Name { get { return Loc.T(_nameKey, _nameEnglish); } }
        public string Desc { get { return Loc.T(_descKey, _descEnglish); } }
    }

    // The Drone Research catalogue — its own tree, kin to the research tree.
    public static class DroneModCatalog
    {
        public const string MinerRadius1 = "miner_radius_1";
        public const string HaulerRuns1 = "hauler_runs_1";
        public const string HaulerRuns2 = "hauler_runs_2";
        public const string SeekerPing1 = "seeker_ping_1";

        /// <summary>
        /// Price keys are token ids that DroneModState passes to ColourTokens. Value is the node's
        /// effect in the units its description gives, such as 100 for radius or 1 for a run.
        /// HaulerRuns2 lists HaulerRuns1 as a parent.
        /// </summary>
        private static readonly Dictionary<DroneRole, DroneModDef[]> Nodes =
            new Dictionary<DroneRole, DroneModDef[]>
            {
                { DroneRole.Miner,
                    new[]
                    {
                        new DroneModDef(MinerRadius1, DroneRole.Miner,
                            "Extended Work Radius I",
                            "Miners work tiles up to +100 further from the ship.",
                            col: 0, row: 0, parents: null,
                            price: new Dictionary<string, int> { { "tok_blue", 4 } },
                            value: 100f),
                    }
                },
                { DroneRole.Hauler,
                    new[]
                    {
                        new DroneModDef(HaulerRuns1, DroneRole.Hauler,
                            "Extra Cargo Run I",
                            "Mule Haulers make +1 bank run per sortie: one more trip running a load "
                            + "down to the planet to keep.",
                            col: 0, row: 0, parents: null,
                            price: new Dictionary<string, int> { { "tok_gold", 8 } },
                            value: 1f),
                        new DroneModDef(HaulerRuns2, DroneRole.Hauler,
                            "Extra Cargo Run II",
                            "Mule Haulers make a further +1 bank run per sortie (+2 with Extra Cargo "
                            + "Run I).",
                            col: 1, row: 0,
                            parents: new[] { HaulerRuns1 },
                            price: new Dictionary<string, int>
                            {
                                { "tok_gold", 10 },
                                { "tok_blue", 4 },
                            },
                            value: 1f),
                    }
                },
                { DroneRole.Seeker,
                    new[]
                    {
                        new DroneModDef(SeekerPing1, DroneRole.Seeker,
                            "Keen Sensors I",
                            "Seekers ping 1 second more often (never faster than once every 2 "
                            + "seconds).",
                            col: 0, row: 0, parents: null,
                            price: new Dictionary<string, int> { { "tok_gold", 3 } },
                            value: 1f),
                    }
                },
            };

        // Display order for the whole column flow.
        private static readonly DroneRole[] RoleOrder =
        {
            DroneRole.Miner,
            DroneRole.Hauler,
            DroneRole.Seeker,
        };

        /// <summary>
        /// Static fields initialise in textual order, so Nodes and RoleOrder must stay above this
        /// line and ById below it. Roles missing from Nodes are skipped, and roles absent from
        /// RoleOrder never reach All or ById.
        /// </summary>
        private static readonly List<DroneModDef> AllList = RoleOrder
            .Where(r => Nodes.ContainsKey(r))
            .SelectMany(r => Nodes[r])
            .ToList();

        /// <summary>
        /// ToDictionary throws on a duplicate id, which would fail the whole type initialiser.
        /// </summary>
        private static readonly Dictionary<string, DroneModDef> ById =
            AllList.ToDictionary(d => d.Id);

        /// <summary>
        /// Exposes the stored list through a read-only interface rather than a copy.
        /// </summary>
        public static IReadOnlyList<DroneModDef> All { get { return AllList; } }

        // Role columns in display order.
        public static IEnumerable<DroneRole> Roles
        {
            // Evaluated lazily on each enumeration.
            get { return RoleOrder.Where(r => Nodes.ContainsKey(r)); }
        }

        public static DroneModDef Get(string id)
        {
            // Null, empty and unknown ids all return null, never throw.
            if (string.IsNullOrEmpty(id))
                return null;
            DroneModDef def;
            return ById.TryGetValue(id, out def) ? def : null;
        }

        public static IReadOnlyList<DroneModDef> For(DroneRole role)
        {
            DroneModDef[] defs;
            // Known roles return the stored array itself, and unknown roles return a new empty
            // array.
            return Nodes.TryGetValue(role, out defs) ? defs : new DroneModDef[0];
        }

        /// <summary>
        /// Sums the values of the given ids that are owned. Unowned or unknown ids add 0, and an id
        /// passed twice counts twice. With both Hauler run nodes owned, OwnedValue(HaulerRuns1,
        /// HaulerRuns2) returns 2.
        /// </summary>
        public static float OwnedValue(params string[] ids)
        {
            float total = 0f;
            foreach (string id in ids)
            {
                if (!DroneModState.IsOwned(id))
                    continue;
                DroneModDef def = Get(id);
                total += def == null ? 0f : def.Value;
            }
            return total;
        }
    }
}
