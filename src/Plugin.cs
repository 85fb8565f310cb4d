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
        /// Set in Awake before any patching, so the patches and SafeExec can log; it stays null
        /// until then.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // Applies every [HarmonyPatch] class in this assembly under the plugin GUID.
            new Harmony(PluginGuid).PatchAll();
            Log.LogInfo("GraveOverhaul: gameplay/economy patches applied.");
        }
    }
}
