/*
 * Reads GameState's ProfileObj property through a delegate bound once at class load, and returns
 * null when no GameState is given.
 */
using System;
using HarmonyLib;
using GraveyardOrbit;
using Newtonsoft.Json.Linq;

namespace GraveOverhaul
{
    internal static class ProfileReflection
    {
        private static readonly Func<GameState, JObject> ProfileGetter =
            AccessTools.MethodDelegate<Func<GameState, JObject>>(
                AccessTools.PropertyGetter(typeof(GameState), "ProfileObj"));

        public static JObject GetProfile(GameState gs)
        {
            return gs == null ? null : ProfileGetter(gs);
        }
    }
}
