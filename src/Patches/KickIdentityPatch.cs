using System;
using HarmonyLib;
using SimpleSell.Core;
using Unity.Netcode;

namespace SimpleSell.Patches;

/// <summary>
/// Stops a kicked player re-joining: besides the Steam id the client reported, the
/// kick list also gets the Steam id Steam itself knows the connection by.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.KickPlayer))]
internal static class KickIdentityPatch
{
    /// <summary>
    /// Only acts after vanilla has kicked, adding Steam's own ID beside the reported one so a faked
    /// ID cannot bring the player back.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance, int playerObjToKick)
    {
        try
        {
            // The kick list only matters on the server, which is the side that approves
            // connections.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                return;
            }

            if (__instance.allPlayerScripts == null ||
                playerObjToKick < 0 || playerObjToKick >= __instance.allPlayerScripts.Length)
            {
                return;
            }

            var player = __instance.allPlayerScripts[playerObjToKick];
            ulong steamId = TrueSteamId.For(player.actualClientId);
            // Zero means Steam gave no ID for this connection; skipping duplicates keeps the list
            // from growing on repeated kicks.
            if (steamId == 0 || __instance.KickedClientIds.Contains(steamId))
            {
                return;
            }

            __instance.KickedClientIds.Add(steamId);
            Plugin.Logger.LogInfo(
                $"[Kick] also barred Steam id {steamId} (the client reported {player.playerSteamId}).");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[KickIdentityPatch] {ex}");
        }
    }
}
