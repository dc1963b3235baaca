/*
 * Harmony prefix on ShipBuildModeManager.PlaceShipObjectServerRpc that rejects ship-object
 * placements from unregistered senders. It also rejects moves credited to another player, bursts
 * over ten per five seconds, and target positions outside the ship room. A refusal only skips the
 * original; nothing is resent to clients.
 */
using System;
using HarmonyLib;
using SimpleSell.Core;
using UnityEngine;

namespace SimpleSell.Features;

/// <summary>
/// Ship-layout validation: moves must be local and sane.
/// </summary>
internal static class PlaceObjectGuard
{
    internal static bool Prefix(Vector3 newPosition, int playerWhoMoved)
    {
        try
        {
            if (!RpcFirewall.Remote(out ulong sender, out var player))
            {
                return true;
            }
            if (player == null)
            {
                RpcFirewall.Refuse(sender, null, nameof(ShipBuildModeManager.PlaceShipObjectServerRpc), "sender is not a registered player yet");
                return false;
            }
            // The claimed mover must be the sender's own slot; a mismatch goes to Forged.
            if (playerWhoMoved != (int)player.playerClientId)
            {
                RpcFirewall.Forged(sender, player, nameof(ShipBuildModeManager.PlaceShipObjectServerRpc),
                    $"claimed player #{playerWhoMoved}, sender is #{player.playerClientId}");
                return false;
            }
            // The rate check comes first, so once the sender is over the limit the position is not
            // examined.
            string why = RpcFirewall.OverRate(sender, "place", 10, 5f) ? "rate limit 10 / 5 s"
                       : !RpcFirewall.InsideShipRoom(newPosition) ? $"target {newPosition} is outside the ship room"
                       : null;
            if (why is not null)
            {
                RpcFirewall.Refuse(sender, player, nameof(ShipBuildModeManager.PlaceShipObjectServerRpc), why);
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[PlaceObjectGuard] {e}");
            return true;
        }
    }
}
