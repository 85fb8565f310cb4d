/*
 * Rebalances quotas once, after the first GameConfig.Load. A family quota with target 150, 400 or
 * 1000 and an id of the form fam_<family>_<target> gets its target doubled and its English text
 * rebuilt. Its old target is remembered in RetargetedFrom. Four named quotas get changed rewards.
 * For non-English languages, a second patch swaps the old number for the new one in the text the
 * getter returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using GraveyardOrbit;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(GameConfig), "Load")]
    internal static class QuotaRebalancePatch
    {
        /// <summary>
        /// Maps each old target to its new target; any other family target is left as is.
        /// </summary>
        private static readonly Dictionary<int, int> FamilyTargets = new Dictionary<int, int>
        {
            { 150, 300 },
            { 400, 800 },
            { 1000, 2000 },
        };

        /// <summary>
        /// Maps each retargeted quota id to its old target. QuotaRebalanceTextPatch reads it.
        /// </summary>
        internal static readonly Dictionary<string, int> RetargetedFrom =
            new Dictionary<string, int>();

        private static bool _done;

        private static void Postfix()
        {
            // The flag is set before Rebalance runs. A failed first attempt is not retried, and
            // later Loads never double a target again.
            if (_done) return;
            _done = true;
            try { Rebalance(); }
            catch (Exception x) { Plugin.Log.LogError("QuotaRebalance setup failed: " + x); }
        }

        private static void Rebalance()
        {
            int adjusted = 0;
            foreach (QuotaDef q in QuotaCatalog.All)
            {
                if (q == null || q.id == null) continue;
                int bigger;
                // The final id check requires the id to match the quota's own family and old
                // target. For example, fam_laser_150 with family laser and target 150 qualifies,
                // but fam_laser_150b does not.
                if (q.IsFamily
                    && q.id.StartsWith("fam_", StringComparison.Ordinal)
                    && FamilyTargets.TryGetValue(q.target, out bigger)
                    && q.id == "fam_" + q.family + "_" + q.target)
                {
                    // Recorded before target is overwritten, so the old value is kept.
                    RetargetedFrom[q.id] = q.target;
                    q.text = FamilyText(q.family, bigger);
                    q.target = bigger;
                    adjusted++;
                }
                else if (q.id == "gold_16" || q.id == "cinnabar_16")
                {
                    q.rewardMetaCount = 2; adjusted++;
                }
                else if (q.id == "destroy_3000")
                {
                    q.reward = 450; adjusted++;
                }
                else if (q.id == "ore_1500")
                {
                    q.reward = 250; adjusted++;
                }
            }
            Plugin.Log.LogInfo("QuotaRebalance: adjusted " + adjusted + " quota entries ("
                + RetargetedFrom.Count + " family targets doubled, 4 rewards raised).");
        }

        private static string FamilyText(string family, int target)
        {
            // Drones takes no article, giving "Destroy 800 tiles with Drones" versus "Destroy 300
            // tiles with a Laser".
            string a = family == "drones" ? "" : "a ";
            string weapon;
            switch (family)
            {
                case "laser": weapon = "Laser"; break;
                case "ballistics": weapon = "Cannon"; break;
                case "sweeper": weapon = "Dynamo"; break;
                case "pulse": weapon = "Pulse"; break;
                case "contact": weapon = "Drill"; break;
                case "drones": weapon = "Drones"; break;
                default: weapon = family; break;
            }
            // Invariant "n0" groups thousands with commas, so 2000 prints as 2,000.
            return "Destroy " + target.ToString("n0", CultureInfo.InvariantCulture)
                + " tiles with " + a + weapon;
        }

        /// <summary>
        /// Returns the current target, reward and meta reward for an id. When the catalog has no
        /// such quota, it returns found=false with zeros and a null meta.
        /// </summary>
        public static (bool found, int target, int reward, string meta, int metaCount) Probe(string id)
        {
            QuotaDef q = QuotaCatalog.Get(id);
            return q == null
                ? (false, 0, 0, null, 0)
                : (true, q.target, q.reward, q.rewardMeta, q.rewardMetaCount);
        }

        public static bool Applied { get { return _done; } }
    }

    [HarmonyPatch(typeof(QuotaDef), "text", MethodType.Getter)]
    internal static class QuotaRebalanceTextPatch
    {
        private static void Postfix(QuotaDef __instance, ref string __result)
        {
            // English text was already rebuilt in Rebalance, so only other languages need the
            // number swapped.
            if (__result == null || Loc.IsEnglish || __instance == null || __instance.id == null) return;
            int original;
            if (!QuotaRebalancePatch.RetargetedFrom.TryGetValue(__instance.id, out original)) return;
            int current = __instance.target;
            // Tries the localized grouping first, then invariant grouping, then bare digits.
            // Example: a culture grouping with a dot shows 1.000, which becomes 2.000. Text
            // holding 1,000 or 1000 is caught by the later tries.
            var c = Loc.Culture ?? CultureInfo.InvariantCulture;
            string oldGrouped = original.ToString("n0", c);
            string newGrouped = current.ToString("n0", c);
            if (__result.Contains(oldGrouped))
            {
                // Replace changes every occurrence of the old number in the text.
                __result = __result.Replace(oldGrouped, newGrouped);
                return;
            }
            string oldInvariant = original.ToString("n0", CultureInfo.InvariantCulture);
            if (__result.Contains(oldInvariant))
            {
                __result = __result.Replace(oldInvariant,
                    current.ToString("n0", CultureInfo.InvariantCulture));
                return;
            }
            string old = original.ToString(CultureInfo.InvariantCulture);
            if (__result.Contains(old))
                __result = __result.Replace(old, current.ToString(CultureInfo.InvariantCulture));
        }
    }
}
