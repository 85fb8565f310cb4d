// Stand-in for the game's refinery: machines on a line of lanes, the line's rules and the
// simulation that fires them. Plain game logic.
using System.Collections.Generic;
using System.Linq;
using GraveyardOrbit.ColourRules;
using UnityEngine;

namespace GraveyardOrbit.ColourRules
{
    public enum Colour { Red, Green, Blue, Gold }
}

namespace GraveyardOrbit
{
    /// <summary>Some kinds go by two names: Cannon, Kickback/Rebate, Tagger and Cutter.</summary>
    public enum MachineKind
    {
        Conveyor,
        Laser,
        Cannon = Laser,
        Refinery,
        Kickback = Refinery,
        Rebate = Refinery,
        Crusher,
        Igniter,
        Tagger = Igniter,
        Compliance,
        Cutter = Compliance,
        Press,
        Lotto,
        Sorter,
    }

    public class Machine
    {
        public MachineKind kind;
        public int level = 1;
        public int lane;
        /// <summary>The colour a laser fires at.</summary>
        public Colour colour;
    }

    public struct RockState
    {
        public bool ingot;
        public bool gem;
        public bool jackpot;
        public bool kicked;
        public bool split;
        public bool tagged;
        public float value;
        public int face;
    }

    public static class LineRules
    {
        public static float LaserCapX => 3f;
        public static float HalfCapX => 4f;

        public static float CapOf(in RockState r) => (r.split ? HalfCapX : LaserCapX) * r.face;

        public static bool Rebate(in RockState r) => !r.ingot && !r.gem && r.value <= 1f;

        /// <summary>Value a laser hit adds, up to the rock's cap.</summary>
        public static float LaserAdd(in RockState r) => Mathf.Max(0f, Mathf.Min(0.2f, CapOf(in r) - r.value));
    }

    public class RefineryLine
    {
        public class TierDef
        {
            public int lanes;
            public int sockets;
            public float scale;
            public int price;
            public string name;
        }

        public static TierDef[] Tiers =
        {
            new TierDef { lanes = 1, sockets = 4, scale = 1f, price = 0, name = "A SINGLE LANE" },
            new TierDef { lanes = 2, sockets = 6, scale = 0.7f, price = 600, name = "A SECOND LANE" },
            new TierDef { lanes = 3, sockets = 8, scale = 0.55f, price = 1200, name = "A THIRD LANE" },
        };

        public static RefineryLine Board;

        private readonly List<Machine> _machines;

        public RefineryLine(int tier, params Machine[] machines)
        {
            Tier = tier;
            _machines = machines.ToList();
        }

        /// <summary>1 for the first tier.</summary>
        public int Tier { get; set; }

        /// <summary>Rocks waiting to be fed, by colour.</summary>
        public Dictionary<Colour, int> Pending { get; } = new Dictionary<Colour, int>();

        public IReadOnlyList<Machine> Machines => _machines;

        public int PendingTotal => Pending.Values.Sum();

        public int FreeSockets() => Tiers[Tier - 1].sockets - _machines.Count;

        public bool CanExpand(out string why)
        {
            why = Tier >= Tiers.Length ? "The line is as big as it gets"
                : FreeSockets() > 0 ? "Fill the sockets first" : null;
            return why == null;
        }

        public bool LevelUp(Machine m)
        {
            if (m == null || !_machines.Contains(m) || m.level >= 3) return false;
            m.level++;
            return true;
        }

        /// <summary>Actions a second.</summary>
        public static float RateOf(Machine m)
        {
            switch (m.kind)
            {
                case MachineKind.Laser: return LaserRate(m.level);
                case MachineKind.Lotto: return 1f / RefinerySim.LottoSecs;
                default: return 1f;
            }
        }

        public static float LaserRate(int level) => level;

        public static int LaserLevelPrice(Machine m) => 50 * m.level;

        /// <summary>Press ratio added on hit: 0.1 for each press on the line.</summary>
        public float PressBonus() => 0.1f * _machines.Count(m => m.kind == MachineKind.Press);

        public Dictionary<Colour, float> SharesFromPending()
        {
            float total = PendingTotal;
            return total <= 0f ? new Dictionary<Colour, float>()
                : Pending.ToDictionary(kv => kv.Key, kv => kv.Value / total);
        }

        /// <summary>Each rock is worth 1 plus its laser hits, up to the cap.</summary>
        public float ExpectedPayPerOre(float rate, Dictionary<Colour, float> shares) =>
            shares.Sum(kv => kv.Value * Mathf.Min(1f + HitsPerRock(kv.Key, rate * kv.Value), LineRules.LaserCapX));

        /// <summary>The share of rocks that get at least one laser hit.</summary>
        public float ExpectedKeptUp(float rate, Dictionary<Colour, float> shares) =>
            shares.Sum(kv => kv.Value * Mathf.Min(1f, HitsPerRock(kv.Key, rate * kv.Value)));

        private float HitsPerRock(Colour colour, float arrivals)
        {
            float hits = _machines.Where(m => m.kind == MachineKind.Laser && m.colour == colour).Sum(RateOf);
            return arrivals > 0f ? hits / arrivals : 0f;
        }
    }

    public class RefinerySim
    {
        public const float LottoSecs = 5f;

        public class MachineStat
        {
            public Machine m;
            public int hits;
            public float lastFire;
            public float ready;
            public float lottoT = LottoSecs;
        }

        public class Chunk
        {
            public int lane;
            public int face;
            public int hits;
        }

        private readonly List<Chunk> _chunks = new List<Chunk>();

        public RefinerySim(RefineryLine line)
        {
            Machines = line.Machines.Select(m => new MachineStat { m = m }).ToList();
        }

        public List<MachineStat> Machines { get; }
        public float Clock { get; private set; }

        /// <summary>Seconds between two rocks fed to the line: a longer queue feeds faster.</summary>
        public static float FeedInterval(int pending) => Mathf.Max(0.25f, 2f / (1f + pending));

        public void Feed(Chunk c) => _chunks.Add(c);

        public void Tick(float dt)
        {
            Clock += dt;
            foreach (MachineStat s in Machines)
            {
                if (s.m.kind == MachineKind.Lotto)
                {
                    s.lottoT -= dt;
                    if (s.lottoT > 0f) continue;
                    s.hits++;
                    s.lastFire = Clock;
                    s.lottoT += LottoSecs;
                    continue;
                }
                if (s.m.kind == MachineKind.Conveyor || Clock < s.ready) continue;
                Chunk c = _chunks.FirstOrDefault(k => k.lane == s.m.lane);
                if (c == null) continue;
                c.hits++;
                s.hits++;
                s.lastFire = Clock;
                s.ready = Clock + 1f / RefineryLine.RateOf(s.m);
            }
        }
    }
}
