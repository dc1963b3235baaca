using System;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using SimpleSell.Features;

namespace SimpleSell.Patches;

/// <summary>
/// Hides the lobby's mod tag right after the lobby is created, when configured to.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyCreated")]
internal static class LobbyCreatedPatch
{
    [HarmonyPostfix]
    private static void Postfix(Result result, Lobby lobby)
    {
        try
        {
            // A failed creation gives no usable lobby to set the tag on.
            if (result != Result.OK)
            {
                return;
            }

            if (ModConfig.HideLobbyModTag.Value)
            {
                LobbyTagFeature.Apply(true, lobby);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[LobbyCreatedPatch] {ex}");
        }
    }
}
