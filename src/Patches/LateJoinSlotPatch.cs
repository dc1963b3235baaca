using System;
using HarmonyLib;
using SimpleSell.Features;
using Unity.Netcode;

namespace SimpleSell.Patches;

/// <summary>
/// While the ship is in orbit, clears a stale "disconnected mid game" mark left on the
/// slot a joining player was assigned.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
internal static class LateJoinSlotPatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance, int assignedPlayerObjectId)
    {
        try
        {
            // Only in orbit, where a mid-run join can reuse a slot marked by someone who left
            // earlier.
            if (!__instance.inShipPhase || __instance.allPlayerScripts == null)
            {
                return;
            }
            // The index comes from the RPC, so it is range-checked before use.
            if (assignedPlayerObjectId < 0 || assignedPlayerObjectId >= __instance.allPlayerScripts.Length)
            {
                return;
            }

            var player = __instance.allPlayerScripts[assignedPlayerObjectId];
            if (player != null && player.disconnectedMidGame)
            {
                player.disconnectedMidGame = false;
                Plugin.Logger.LogInfo(
                    $"[LateJoin] cleared a stale 'disconnected mid game' mark on slot {assignedPlayerObjectId}.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[LateJoinSlotPatch] {ex}");
        }
    }
}
