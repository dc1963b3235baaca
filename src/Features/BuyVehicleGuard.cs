/*
 * Harmony prefix on Terminal.BuyVehicleServerRpc that checks a remote vehicle purchase the way the
 * item guard checks orders. It requires a registered sender, the rate limit, a valid vehicle id, a
 * warranty only when the crew holds one, a claimed balance no higher than the price allows, and
 * presence at the terminal. A refusal skips the original and resyncs clients to the host's
 * credits.
 */
using System;
using HarmonyLib;
using SimpleSell.Core;

namespace SimpleSell.Features;

/// <summary>
/// The vehicle equivalent of the items guard: price and warranty check out.
/// </summary>
internal static class BuyVehicleGuard
{
    internal static bool Prefix(Terminal __instance, int vehicleID, int newGroupCredits, bool useWarranty)
    {
        try
        {
            if (!RpcFirewall.Remote(out ulong sender, out var player))
            {
                return true;
            }

            string why = null;
            if (player == null)
            {
                why = "sender is not a registered player yet";
            }
            else if (RpcFirewall.OverRate(sender, "vehicle", 2, 10f))
            {
                why = "rate limit 2 / 10 s";
            }
            else if (__instance.buyableVehicles == null || vehicleID < 0 || vehicleID >= __instance.buyableVehicles.Length)
            {
                why = $"no vehicle #{vehicleID}";
            }
            else if (useWarranty && !__instance.hasWarrantyTicket)
            {
                why = "claimed a warranty the crew doesn't have";
            }
            else
            {
                // Vehicle sale percentages sit after the item entries: with 12 store items,
                // vehicle 0 uses sale index 12.
                int idx = (__instance.buyableItemsList?.Length ?? 0) + vehicleID;
                int cost = useWarranty ? 0 : (int)(RpcFirewall.VehicleBasePrice(__instance, vehicleID) * (RpcFirewall.SalePercent(__instance, idx) / 100f));
                // A warranty purchase costs 0, so the balance must not rise. One credit of slack
                // covers rounding. Example: 500 credits and a price of 400 allow a claim of up to
                // 101.
                if (newGroupCredits > __instance.groupCredits - cost + 1)
                {
                    why = $"vehicle costs {cost}, but credits would go {__instance.groupCredits} -> {newGroupCredits}";
                }
                else if (RpcFirewall.TerminalDist(player, __instance) > ModConfig.TerminalRange.Value)
                {
                    why = "sender is not at the terminal";
                }
            }

            if (why is not null)
            {
                RpcFirewall.Refuse(sender, player, nameof(Terminal.BuyVehicleServerRpc), why);
                RpcFirewall.ToSendStage(__instance);
                __instance.SyncGroupCreditsClientRpc(__instance.groupCredits, __instance.numberOfItemsInDropship);
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[BuyVehicleGuard] {e}");
            // An exception lets the purchase through.
            return true;
        }
    }
}
