using System;
using HarmonyLib;
using SimpleSell.Features;
using Unity.Netcode;

namespace SimpleSell.Patches;

/// <summary>
/// Vanilla leaves the Steam lobby when the game starts, which makes late joining
/// impossible. With late join enabled the host keeps the lobby.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.LeaveLobbyAtGameStart))]
internal static class LateJoinKeepLobbyPatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        try
        {
            var net = NetworkManager.Singleton;
            // Clients and hosts with late join off get the vanilla behaviour.
            if (net == null || !net.IsHost || !LateJoin.Enabled)
            {
                return true;
            }

            Plugin.Logger.LogInfo("[LateJoin] keeping the Steam lobby alive past game start.");
            return false; // skip vanilla's LeaveLobbyAtGameStart
        }
        catch (Exception ex)
        {
            // Fail open: leaving the lobby is vanilla's behaviour, and a broken
            // patch should degrade to exactly that rather than to nothing.
            Plugin.Logger.LogError($"[LateJoinKeepLobbyPatch] {ex}");
            return true;
        }
    }
}
