using System;
using HarmonyLib;
using SimpleSell.Features;

namespace SimpleSell.Patches;

/// <summary>
/// Keeps the lobby joinable while the late-join window is open.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SetLobbyJoinable))]
internal static class LateJoinJoinablePatch
{
    [HarmonyPrefix]
    private static void Prefix(ref bool joinable)
    {
        try
        {
            // Only a request to close is overridden; a request to open passes through unchanged.
            if (!joinable && LateJoin.WindowOpen())
            {
                joinable = true;
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[LateJoinJoinablePatch] {ex}");
        }
    }
}
