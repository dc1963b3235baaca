/*
 * Posts one chat line saying how many plugins in the fixed list are loaded in BepInEx's
 * Chainloader, naming any that are missing. Only the first listed plugin that is present posts the
 * line, so when several of these plugins call MaybeAnnounce, the message appears once.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;

namespace SimpleSell.Core
{
    internal static class SuiteAnnounce
    {
        private static readonly (string guid, string name)[] Suite =
        {
            ("local.simplesell",    "SimpleSell"),
            ("local.simpleweather", "SimpleWeather"),
            ("local.simpleblackbox","SimpleBlackBox"),
            ("local.simpleoptimize","SimpleOptimize"),
            ("local.simplelobby",   "SimpleLobby"),
        };

        internal static void MaybeAnnounce(string myGuid)
        {
            try
            {
                var present = Suite.Where(s => Chainloader.PluginInfos.ContainsKey(s.guid)).ToList();
                if (present.Count == 0) return;
                // Another plugin earlier in the list is present and posts instead, so this call
                // stays silent.
                if (present[0].guid != myGuid) return;
                if (present.Count == Suite.Length)
                    ChatUtil.Send($"Simple Suite by LannoDor: {present.Count}/{Suite.Length} plugins loaded — /help");
                else
                {
                    // Missing names follow the list order, separated by commas.
                    var missing = string.Join(", ", Suite.Where(s => !Chainloader.PluginInfos.ContainsKey(s.guid)).Select(s => s.name));
                    ChatUtil.Send($"Simple Suite by LannoDor: {present.Count}/{Suite.Length} plugins loaded (missing: {missing}) — /help");
                }
            }
            catch (Exception e)
            {
                // Errors are logged and never propagate to the caller.
                Plugin.Logger.LogError($"[SuiteAnnounce] {e}");
            }
        }
    }
}
