/*
 * Keeps the weather from changing when another player connects after the game has started. The
 * prefix runs before other prefixes and copies each level's weather and the current level's
 * weather into a Snapshot. Harmony passes that Snapshot to the postfix, which runs after other
 * postfixes and writes back any value that differs. When the prefix leaves early, Levels stays
 * null and the postfix does nothing.
 */
using System;
using HarmonyLib;

namespace SimpleSell.Patches;

/// <summary>
/// Vanilla re-rolls the weather when another player connects. Once the game has started,
/// this saves every level's weather before the connect and puts it back afterwards.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
internal static class LateJoinWeatherPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(HarmonyLib.Priority.First)]
    private static void Prefix(StartOfRound __instance, ulong clientId, out Snapshot __state)
    {
        // An out parameter must be assigned before any return, and this default, with null Levels,
        // tells the postfix that nothing was saved.
        __state = default;
        try
        {
            var mgr = GameNetworkManager.Instance;
            if (mgr == null || !mgr.gameHasStarted)
            {
                return; // game not started, the reroll is wanted
            }

            var net = Unity.Netcode.NetworkManager.Singleton;
            // Skips the connect that is this machine's own client.
            if (net != null && net.LocalClientId == clientId)
            {
                return; // our own join, not anyone else's
            }

            if (__instance.levels == null)
            {
                return;
            }

            var saved = new LevelWeatherType[__instance.levels.Length];
            for (int i = 0; i < saved.Length; i++)
            {
                // A null level is recorded as -1, and the postfix skips levels that are null when
                // it restores.
                saved[i] = __instance.levels[i] != null ? __instance.levels[i].currentWeather : (LevelWeatherType)(-1);
            }
            __state = new Snapshot
            {
                Levels = saved,
                Current = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : (LevelWeatherType)(-1),
            };
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[LateJoinWeatherPatch.Prefix] {ex}");
        }
    }

    [HarmonyPostfix]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(StartOfRound __instance, Snapshot __state)
    {
        try
        {
            if (__state.Levels == null || __instance.levels == null)
            {
                return;
            }

            bool changed = false;
            // Compares only the indexes both arrays have. For example, with 10 saved values and 9
            // levels now, only indexes 0 to 8 are checked.
            int count = Math.Min(__state.Levels.Length, __instance.levels.Length);
            for (int i = 0; i < count; i++)
            {
                if (__instance.levels[i] == null)
                {
                    continue;
                }
                if (__instance.levels[i].currentWeather != __state.Levels[i])
                {
                    __instance.levels[i].currentWeather = __state.Levels[i];
                    changed = true;
                }
            }

            if (TimeOfDay.Instance != null &&
                TimeOfDay.Instance.currentLevelWeather != __state.Current)
            {
                TimeOfDay.Instance.currentLevelWeather = __state.Current;
                changed = true;
            }

            // Logs once per connect, and only when at least one value was actually put back.
            if (changed)
            {
                Plugin.Logger.LogInfo("[LateJoin] restored weather after a mid-run join (vanilla re-rolls it on connect).");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[LateJoinWeatherPatch.Postfix] {ex}");
        }
    }

    internal struct Snapshot
    {
        internal LevelWeatherType[] Levels;
        internal LevelWeatherType Current;
    }
}
