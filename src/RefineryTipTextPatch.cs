using System;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using HarmonyLib;

namespace GraveOverhaul
{
    // RefineryScreen.Numbers builds the hover text for a machine. We tack one extra line on: the
    // return rebate for a refinery, or the laser's cap as read from LaserCaps.
    [HarmonyPatch(typeof(RefineryScreen), "Numbers")]
    internal static class RefineryTipTextPatch
    {
        /// <summary>
        /// Harmony binds m and __result by name; appending through ref __result changes the shown
        /// text.
        /// </summary>
        private static void Postfix(Machine m, ref string __result)
        {
            // Each new string is built before it is assigned, so a throw from Loc or LaserCaps
            // leaves __result unchanged.
            try
            {
                if (m == null) return;

                // Only Refinery and Laser get an extra line; other kinds keep the text as is.
                if (m.kind == MachineKind.Refinery)
                {
                    __result += " · " + Loc.T("graveoverhaul.refinery.tip_rebate",
                        "SENDS THE ROCK AROUND FOR A SECOND PASS, FROM ANY SOCKET");
                }
                else if (m.kind == MachineKind.Laser)
                {
                    // The cap figures are never hardcoded: both are read from LaserCaps at hover time.
                    __result += " · " + Loc.F("graveoverhaul.refinery.tip_laser_cap",
                        "CAPPED AT ×{cap} (×{split} IF SPLIT FIRST)",
                        ("cap", LaserCaps.ReadNormal().ToString("0.#", Loc.Culture)), ("split", LaserCaps.ReadSplit().ToString("0.#", Loc.Culture)));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Refinery tip text fixup failed: {e}");
            }
        }
    }
}
