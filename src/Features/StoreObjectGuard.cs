/*
 * Harmony prefix on ShipBuildModeManager.StoreObjectServerRpc. A remote sender may store a ship
 * object only when registered, acting as its own player slot, and standing in the ship. There is
 * no rate limit here, and a refusal only skips the original.
 */
using System;
using HarmonyLib;
using SimpleSell.Core;

namespace SimpleSell.Features;

/// <summary>
/// Ship-layout validation: must be in the ship to store.
/// </summary>
internal static class StoreObjectGuard
{
    internal static bool Prefix(int playerWhoStored)
    {
        try
        {
            if (!RpcFirewall.Remote(out ulong sender, out var player))
            {
                return true;
            }
            if (player == null)
            {
                RpcFirewall.Refuse(sender, null, nameof(ShipBuildModeManager.StoreObjectServerRpc), "sender is not a registered player yet");
                return false;
            }
            // A slot mismatch is reported through Forged; the other failures go through Refuse.
            if (playerWhoStored != (int)player.playerClientId)
            {
                RpcFirewall.Forged(sender, player, nameof(ShipBuildModeManager.StoreObjectServerRpc),
                    $"claimed player #{playerWhoStored}, sender is #{player.playerClientId}");
                return false;
            }
            if (!RpcFirewall.InShip(player))
            {
                RpcFirewall.Refuse(sender, player, nameof(ShipBuildModeManager.StoreObjectServerRpc), "sender is not in the ship");
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[StoreObjectGuard] {e}");
            // An exception lets the original run.
            return true;
        }
    }
}
