using System;
using HarmonyLib;
using SimpleSell.Features;
using Unity.Netcode;

namespace SimpleSell.Patches;

/// <summary>
/// The one place every connected player passes through, so it is where "someone
/// joined" belongs. Runs on the host only.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
internal static class PlayerConnectedPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            // Kicking and the whole-lobby log are host work; clients also receive this RPC and
            // must not act on it.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost)
            {
                return;
            }

            // By now allPlayerScripts and the id maps are settled, so this is the
            // first moment an accurate whole-lobby read is possible.
            PlayerJoinLog.LogLobbyPlayers();

            // And enforce the ban list as well as read the lobby.
            LobbyGuard.KickAnyBanned();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[PlayerConnectedPatch] {ex}");
        }
    }
}
