// Stand-in for the game's drones: roles, dials, the catalogue's figures and the drone economy.
// Plain game logic; every price comes from the game's own tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GraveyardOrbit
{
    public enum DroneRole { Miner, Hauler, Seeker }

    public enum DroneDial { Speed, Power, Hold, Range }

    public enum DroneSpec { Cutter, Mule, Scout }

    public struct DronePrice
    {
        public DronePrice(int money, int green, string shardKey, int shards)
        {
            Money = money;
            Green = green;
            ShardKey = shardKey;
            Shards = shards;
        }

        public int Money { get; }
        public int Green { get; }
        public string ShardKey { get; }
        public int Shards { get; }
    }

    public class DroneData
    {
        private readonly Dictionary<DroneDial, int> _levels = new Dictionary<DroneDial, int>();

        public DroneData(JObject j)
        {
            Name = (string)j["name"];
            Role = Enum.Parse<DroneRole>((string)j["role"], true);
            KnockedOut = (bool?)j["knockedOut"] ?? false;
            if (j["levels"] is JObject levels)
                foreach (JProperty p in levels.Properties())
                    _levels[Enum.Parse<DroneDial>(p.Name, true)] = (int)p.Value;
        }

        public string Name { get; }
        public DroneRole Role { get; }
        public bool KnockedOut { get; set; }
        public int TotalLevel => _levels.Values.Sum();

        public int Level(DroneDial dial) => _levels.TryGetValue(dial, out int n) ? n : 0;
    }

    public static class DroneCatalog
    {
        public const int PriceRound = 50;

        public static IEnumerable<DroneRole> Roles => (DroneRole[])Enum.GetValues(typeof(DroneRole));

        public static float MinerWorkRadius => 300f;
        public static float SeekerPingSecs => 5f;

        public static DroneDial[] DialsOf(DroneRole role)
        {
            switch (role)
            {
                case DroneRole.Miner: return new[] { DroneDial.Speed, DroneDial.Power };
                case DroneRole.Hauler: return new[] { DroneDial.Speed, DroneDial.Hold };
                default: return new[] { DroneDial.Speed, DroneDial.Range };
            }
        }

        public static string DialKey(DroneDial dial) => dial.ToString().ToLowerInvariant();
        public static string RoleKey(DroneRole role) => role.ToString().ToLowerInvariant();
        public static string RoleName(DroneRole role) => Loc.T("data.drones.role_" + RoleKey(role), role.ToString());
        public static string SpecKey(DroneSpec spec) => spec.ToString().ToLowerInvariant();

        public static DroneSpec BaseSpec(DroneRole role) =>
            role == DroneRole.Miner ? DroneSpec.Cutter : role == DroneRole.Hauler ? DroneSpec.Mule : DroneSpec.Scout;

        public static int BuyMoney(DroneRole r) => r == DroneRole.Miner ? 400 : r == DroneRole.Hauler ? 700 : 1000;

        public static string RoleBlurbEnglish(DroneRole r)
        {
            switch (r)
            {
                case DroneRole.Miner: return "Mines tiles near the ship.";
                case DroneRole.Hauler: return "Collects ore left lying.";
                default: return "Pings for rare ore nearby.";
            }
        }

        /// <summary>Bank runs a sortie: 1, 2 at 12 upgrades, 3 at 14.</summary>
        public static int BankRuns(DroneData d) => d.TotalLevel >= 14 ? 3 : d.TotalLevel >= 12 ? 2 : 1;
    }

    public static class DroneEconomy
    {
        /// <summary>How far the game has gone: the refinery line's tier above the first.</summary>
        public static int ProgressIndex() => RefineryLine.Board == null ? 0 : RefineryLine.Board.Tier - 1;

        /// <summary>Rounds up to a whole hundred.</summary>
        public static int GrowMoney(int baseMoney) => (baseMoney + 99) / 100 * 100;

        public static DronePrice BuyPrice(DroneRole role) => new DronePrice(DroneCatalog.BuyMoney(role), 0, null, 0);

        public static DronePrice LevelPriceAt(int level, int progress) =>
            new DronePrice(GrowMoney(120 * (level + 1) * (2 + progress) / 2), level >= 2 ? level : 0,
                level >= 3 ? "tok_blue" : null, level >= 3 ? level - 2 : 0);

        public static DronePrice LevelPrice(DroneData d, DroneDial dial) => LevelPriceAt(d.Level(dial), ProgressIndex());

        public static DronePrice RepairPrice() => new DronePrice(250, 0, null, 0);

        public static bool CanRepair(DroneData d) =>
            d != null && d.KnockedOut && GameState.I != null && GameState.I.Money >= RepairPrice().Money;

        public static bool Repair(DroneData d)
        {
            if (!CanRepair(d)) return false;
            GameState.I.Money -= RepairPrice().Money;
            d.KnockedOut = false;
            return true;
        }

        public static int ScrapValue(DroneData d) => BuyPrice(d.Role).Money / 2;
    }
}
