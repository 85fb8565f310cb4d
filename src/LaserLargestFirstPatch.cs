/*
 * Before each refinery tick, reorders the chunks on lanes that hold a laser cannon so they run
 * from largest to smallest face value. Chunks on other lanes stay where they are.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using GraveyardOrbit;
using UnityEngine;
namespace GraveOverhaul
{
    [HarmonyPatch(typeof(RefinerySim), nameof(RefinerySim.Tick))]
    internal static class LaserLargestFirstPatch
    {
        private static readonly FieldInfo ChunksField =
            AccessTools.Field(typeof(RefinerySim), "_chunks");
        private static void Prefix(RefinerySim __instance)
        {
            SafeExec.Run("Laser largest-first reorder", () =>
            {
                var chunks = ChunksField.GetValue(__instance) as List<RefinerySim.Chunk>;
                // Fewer than two chunks can't be reordered, so the list is left untouched.
                if (chunks == null || chunks.Count < 2) return;
                HashSet<int> lasers = null;
                foreach (var ms in __instance.Machines)
                    if (ms.m != null && ms.m.kind == MachineKind.Cannon)
                        (lasers ?? (lasers = new HashSet<int>())).Add(ms.m.lane);
                // No laser anywhere on the line, so nothing is reordered.
                if (lasers == null) return;
                List<int> idx = null;
                for (int i = 0; i < chunks.Count; i++)
                    if (lasers.Contains(chunks[i].lane))
                        (idx ?? (idx = new List<int>())).Add(i);
                // Only the slots already holding laser-lane chunks are rewritten. Example: slots
                // 1, 4, 6 with faces 2, 9, 5 sort to 2, 5, 9, so slot 1 gets 9, slot 4 gets 5 and
                // slot 6 gets 2.
                if (idx == null || idx.Count < 2) return;
                var asc = idx.Select(i => chunks[i]).OrderBy(c => c.face).ToList();
                for (int k = 0; k < idx.Count; k++)
                    chunks[idx[k]] = asc[idx.Count - 1 - k];
            });
        }
    }
}
