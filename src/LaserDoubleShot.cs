/*
 * Makes laser cannons fire twice per cooldown and reports double their rate to match. Before each
 * refinery tick the prefix records every cannon's hit count. After the tick the postfix picks out
 * cannons whose count rose by exactly one. For every other such shot, it sets the cannon's ready
 * time back to the time of that shot.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefinerySim), nameof(RefinerySim.Tick))]
    internal static class LaserDoubleShotPatch
    {
        /// <summary>
        /// One 0-or-1 toggle per machine, weakly keyed so a discarded machine's entry is dropped
        /// along with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Machine, StrongBox<int>> BurstState =
            new ConditionalWeakTable<Machine, StrongBox<int>>();
        private static void Prefix(RefinerySim __instance, out Dictionary<RefinerySim.MachineStat, int> __state)
        {
            var hits = new Dictionary<RefinerySim.MachineStat, int>();
            foreach (var ms in __instance.Machines)
                if (ms.m != null && ms.m.kind == MachineKind.Cannon) hits[ms] = ms.hits;
            __state = hits;
        }
        private static void Postfix(RefinerySim __instance, Dictionary<RefinerySim.MachineStat, int> __state)
        {
            if (__state == null) return;
            foreach (var ms in __instance.Machines)
            {
                var m = ms.m;
                if (m == null || m.kind != MachineKind.Cannon) continue;
                // Skips cannons added during the tick and any whose hit count changed by anything
                // other than one.
                if (!__state.TryGetValue(ms, out var before) || ms.hits != before + 1) continue;
                var flag = BurstState.GetOrCreateValue(m);
                // First shot: toggle 0 becomes 1 and the cooldown is undone. Second shot: toggle
                // returns to 0 and the normal cooldown stands.
                if (flag.Value == 0)
                {
                    ms.ready = ms.lastFire;
                    flag.Value = 1;
                }
                else flag.Value = 0;
            }
        }
    }
    [HarmonyPatch(typeof(RefineryLine), nameof(RefineryLine.RateOf))]
    internal static class LaserDoubleShotRatePatch
    {
        private static bool Prefix(Machine m, ref float __result)
        {
            if (m == null || m.kind != MachineKind.Cannon) return true;
            // Twice the laser rate; LaserRate itself is replaced by the level table in
            // LaserLevels.
            __result = 2f * RefineryLine.LaserRate(m.level);
            return false;
        }
    }
}
