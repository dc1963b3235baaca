/*
 * These host-only hooks pass game events to features: each change of hour, each
 * StartOfRound.Start, the end of level generation and egg spawns. StartOfRound.Start resets
 * session state and schedules an intro line. Every handler logs and swallows its own exceptions,
 * so the game's method always continues.
 */
using HarmonyLib;
using System;
using Unity.Netcode;

namespace SimpleSell.Patches
{
    [HarmonyPatch(typeof(TimeOfDay), "Update")]
    internal static class TimeOfDayUpdatePatch
    {
        /// <summary>
        /// -1 matches no hour, so the first Update on the host counts as a change.
        /// </summary>
        private static int _lastHour = -1;

        [HarmonyPostfix]
        private static void Postfix(TimeOfDay __instance)
        {
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return;
                if (__instance.hour == _lastHour) return;
                // Stored before the tournament check, so an hour that passes during a tournament
                // is skipped for good rather than announced when it ends.
                _lastHour = __instance.hour;
                if (Core.TournamentGate.Active) return; // no host chat during /tournament
                Features.ScrapUpdateFeature.OnHourChanged();
                Features.TimeAnnounceFeature.OnHourChanged();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[TimeOfDayUpdatePatch] {e}");
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartOfRoundStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Runs on every StartOfRound.Start, so new lobbies get the one-time seeding and
                // reset desk guard, lobby guard, join log and desk return state.
                Core.DefaultExclusionsSeeder.TrySeed();
                // Each of these resets runs on every Start, so state from a previous lobby does
                // not carry over.
                Features.DeskGuard.Reset();
                Features.LobbyGuard.Reset();
                Features.PlayerJoinLog.ResetSession();
                Commands.DeskReturnCommands.Reset();
                Core.TournamentGate.Register();
                // Intro line three seconds after the ship's Start().
                Core.CoroutineRunner.Instance.StartCoroutine(StartupLine());
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[StartOfRoundStartPatch] {e}");
            }
        }

        private static System.Collections.IEnumerator StartupLine()
        {
            // The line waits 3 seconds after Start; the host check below is made only then.
            yield return new UnityEngine.WaitForSeconds(3f);
            Core.SuiteAnnounce.MaybeAnnounce("local.simplesell");
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Only the host sees this warning, and only when the bridge reports SimpleLobby as not
            // loaded.
            if (nm != null && nm.IsHost && !Core.LobbyBridge.Loaded)
                ChatUtil.Send("SimpleLobby isn't installed: no bans, whitelist, lobby guard or firewall in this lobby.", false);
        }
    }

    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    internal static class ShipLandedPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Clients return here, so the briefing is built only on the host.
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return;
                // The day briefing builds on the host the instant the ship lands.
                Features.DayBriefingFeature.OnLandingStarted();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[ShipLandedPatch] {e}");
            }
        }
    }

    // The landing briefing counts the Sapsucker nest eggs laid when vanilla spawns them.
    [HarmonyPatch(typeof(GiantKiwiAI), nameof(GiantKiwiAI.SpawnEggsClientRpc))]
    internal static class SapsuckerEggsPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GiantKiwiAI __instance, int[] eggScrapValues)
        {
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return;
                // The instance id tells the briefing which spawner the egg values came from.
                Features.DayBriefingFeature.OnEggsSpawned(__instance.GetInstanceID(), eggScrapValues);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[SapsuckerEggsPatch] {e}");
            }
        }
    }
}
