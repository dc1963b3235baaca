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
            if (!RpcFirewall.Remote(out ulong sender, out var p))
            {
                return true;
            }
            if (p == null)
            {
                RpcFirewall.Refuse(sender, null, nameof(ShipBuildModeManager.StoreObjectServerRpc), "sender is not a registered player yet");
                return false;
            }
            if (playerWhoStored != (int)p.playerClientId)
            {
                RpcFirewall.Forged(sender, p, nameof(ShipBuildModeManager.StoreObjectServerRpc),
                    $"claimed player #{playerWhoStored}, sender is #{p.playerClientId}");
                return false;
            }
            if (!RpcFirewall.InShip(p))
            {
                RpcFirewall.Refuse(sender, p, nameof(ShipBuildModeManager.StoreObjectServerRpc), "sender is not in the ship");
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[StoreObjectGuard] {e}");
            return true;
        }
    }
}
