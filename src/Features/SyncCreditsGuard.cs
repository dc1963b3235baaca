/*
 * Harmony prefix on Terminal.SyncGroupCreditsServerRpc that lets remote credit syncs through
 * unless they would raise the group's credits. A raise is refused and the original skipped.
 * Clients are then resynced to the host's balance and dropship count.
 */
using System;
using HarmonyLib;
using SimpleSell.Core;

namespace SimpleSell.Features;

/// <summary>
/// Bank-raise refusal.
/// </summary>
internal static class SyncCreditsGuard
{
    internal static bool Prefix(Terminal __instance, int newGroupCredits)
    {
        try
        {
            if (!RpcFirewall.Remote(out ulong sender, out var player))
            {
                return true;
            }
            if (newGroupCredits <= __instance.groupCredits)
            {
                return true;
            }  // sell sync: fine
            RpcFirewall.Refuse(sender, player, nameof(Terminal.SyncGroupCreditsServerRpc),
                $"tried to raise credits {__instance.groupCredits} -> {newGroupCredits}");
            // ToSendStage is called on the terminal before its ClientRpc is issued, the same order
            // the purchase guards use.
            RpcFirewall.ToSendStage(__instance);
            __instance.SyncGroupCreditsClientRpc(__instance.groupCredits, __instance.numberOfItemsInDropship);
            return false;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[SyncCreditsGuard] {e}");
            return true;
        }
    }
}
