/*
 * Replaces the English role blurbs for Miner and Hauler after the original runs; other roles keep
 * the game's text.
 */
using GraveyardOrbit;
using HarmonyLib;

namespace GraveOverhaul
{
    [HarmonyPatch(typeof(DroneCatalog), nameof(DroneCatalog.RoleBlurbEnglish))]
    internal static class DroneRoleBlurbPatch
    {
        private static void Postfix(DroneRole r, ref string __result)
        {
            // Only these two cases assign; any other role falls out of the switch with __result
            // untouched.
            switch (r)
            {
                case DroneRole.Miner:
                    __result = "Breaks tiles near the ship, reaching further with each upgrade. Does not collect. A colour it has taken it cuts at full damage.";
                    break;
                case DroneRole.Hauler:
                    __result = "Fetches ore left lying. As a Mule it banks the hold on the planet: 1 run a sortie, 2 at 12 upgrades, 3 at 14. Drone Research adds more.";
                    break;
            }
        }
    }
}
