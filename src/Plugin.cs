/*
 * BepInEx entry point. On Awake it stores the logger for the other classes, applies every Harmony
 * patch in the assembly, and runs the drone economy probe. Any exception from the probe is logged
 * rather than thrown.
 */
using BepInEx;
using HarmonyLib;

namespace GraveOverhaul
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.raltara.graveoverhaul";
        public const string PluginName = "GraveOverhaul";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// The wallet key of the shards that pay for Refinery Research.
        /// </summary>
        public const string ShardId = "tok_shard";

        /// <summary>
        /// Assigned in Awake. SafeExec and the quota patch log through it, so it must be set before
        /// they run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // PatchAll applies every [HarmonyPatch] class in this assembly.
            new Harmony(PluginGuid).PatchAll();
            Log.LogInfo("GraveOverhaul: gameplay/economy patches applied.");
            SafeExec.Run("DroneEconomy probe", DroneEconomyPatch.ProbeLog);
        }
    }
}
