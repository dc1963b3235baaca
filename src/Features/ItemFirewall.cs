using System;
using HarmonyLib;

namespace SimpleSell.Features;

/// <summary>
/// The item side of the RPC firewall: vets remote clients' desk deposits. An item may only be put
/// on the sell desk by a player standing at it (within [Selling] DeskGuardRange); a deposit beamed
/// from farther is refused, the offender is warned privately, and repeats earn strikes until the
/// limit counts as a forged call.
/// </summary>
internal static class ItemFirewall
{
    /// <summary>Refused deposits after the warning at which the offender is treated as forging.</summary>
    private const int StrikeLimit = 3;

    /// <summary>Installs the item guards; returns how many were installed. Raised priority so the
    /// deposit guard runs ahead of the desk beam guard.</summary>
    internal static int Install(Harmony harmony)
        => RpcFirewall.Guard(harmony, typeof(DepositItemsDesk), nameof(DepositItemsDesk.AddObjectToDeskServerRpc), typeof(DeskDepositGuard), priority: 900);

    /// <summary>Per-game state: none of its own (its strikes live in Strikes, reset beside it).</summary>
    internal static void Reset() { }

    internal static class DeskDepositGuard
    {
        internal static bool Prefix(DepositItemsDesk __instance)
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out var player)) return true;
                float distance = RpcFirewall.Dist(player, __instance);
                if (distance <= ModConfig.DeskGuardRange.Value) return true;
                Strikes.Offense(sender, player, "desk", nameof(DepositItemsDesk.AddObjectToDeskServerRpc),
                    player == null ? "sender is not a registered player yet" : $"sender is {distance:F0} m from the desk",
                    "Items go on the sell desk by hand in this lobby: beamed deposits are refused.", StrikeLimit);
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ItemFirewall] {e}"); return true; }
        }
    }
}
