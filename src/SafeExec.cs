/*
 * Runs an action and logs any exception with the given label instead of letting it escape, so a
 * failing tweak does not throw out of the game method that triggered it.
 */
using System;

namespace GraveOverhaul
{
    internal static class SafeExec
    {
        public static void Run(string label, Action action)
        {
            try { action(); }
            catch (Exception x) { Plugin.Log.LogError(label + " failed: " + x); }
        }
    }
}
