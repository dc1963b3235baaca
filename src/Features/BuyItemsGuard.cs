/*
 * Host-side Harmony prefix for Terminal.BuyItemsServerRpc that refuses item orders from remote
 * senders when any check fails. The checks run in order and the first failing reason is kept.
 * MinOrderCost supplies the cost floor: it prices the order item by item at sale prices, then
 * again with each possible number of bundles swapped in, and keeps the lowest total. A refused
 * order is logged and the original RPC is skipped. Clients then get the host's credit and dropship
 * counts back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SimpleSell.Core;

namespace SimpleSell.Features;

/// <summary>
/// Validates item purchases sent to the host. The claimed new credit balance
/// must reflect at least the cheapest way the order can be priced, the order
/// must name real store items within the size cap, the sender must be at the
/// terminal, and orders are rate-limited. A refused order is answered with a
/// resync of the host's credits.
/// </summary>
internal static class BuyItemsGuard
{
    /// <summary>
    /// Item indices that make up one bundle: one of item 5, four of item 1 and four of item 6. All
    /// of them must exist in the store for bundles to be priced.
    /// </summary>
    private static readonly int[] BundleItems = { 5, 1, 1, 1, 1, 6, 6, 6, 6 };

    /// <summary>
    /// The cheapest price of <paramref name="items"/> at the current sale
    /// percentages, trying every number of bundles the order can hold, and the
    /// number of priced variants in <paramref name="types"/>.
    /// </summary>
    internal static int MinOrderCost(Terminal term, int[] items, out int types)
    {
        // Counts per item index; types starts as the number of distinct items.
        var counts = items.GroupBy(i => i).ToDictionary(g => g.Key, g => g.Count());
        types = counts.Count;
        // Each item kind's total is truncated to int once, not per unit, after its sale percentage
        // is applied.
        int PriceOf(Dictionary<int, int> c) => c.Where(kv => kv.Value > 0)
                                                .Sum(kv => (int)(term.buyableItemsList[kv.Key].creditsWorth * (RpcFirewall.SalePercent(term, kv.Key) / 100f) * kv.Value));
        int best = PriceOf(counts);
        int bundle = RpcFirewall.BundlePrice();
        // If the bundle price is negative, or the store is too small to hold the bundle's items,
        // only the plain price is used.
        if (bundle < 0 || BundleItems.Any(i => i >= term.buyableItemsList.Length)) return best;

        // The most bundles the order can hold. Example: one 5, five 1s and four 6s give min(1,
        // 5/4=1, 4/4=1) = 1 bundle, priced as the bundle plus one lone item 1. A missing key gives
        // 0, so the loop never subtracts from an absent key.
        int max = Math.Min(counts.GetValueOrDefault(5), Math.Min(counts.GetValueOrDefault(1) / 4,
                                                                 counts.GetValueOrDefault(6) / 4));
        for (int b = 1; b <= max; b++)
        {
            var rest = new Dictionary<int, int>(counts);
            rest[5] -= b;
            rest[1] -= 4 * b;
            rest[6] -= 4 * b;
            best = Math.Min(best, b * bundle + PriceOf(rest));
            // Each bundle count tried adds one to types, which the caller uses as rounding slack.
            types += 1;
        }
        return best;
    }

    internal static bool Prefix(Terminal __instance, int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        try
        {
            // Only remote calls are checked; anything else runs the original untouched.
            if (!RpcFirewall.Remote(out ulong sender, out var player))
            {
                return true;
            }

            string why = null;
            int low = 0;   // honest cost floor of this order, shared by both gates
            if (player == null)
            {
                why = "sender is not a registered player yet";
            }
            else if (RpcFirewall.OverRate(sender, "items", 6, 5f))
            {
                why = "too many orders (rate limit 6 / 5 s)";
            }
            else if (boughtItems == null || boughtItems.Length == 0)
            {
                why = "empty order";
            }
            else if (boughtItems.Length > ModConfig.MaxItemsPerOrder.Value)
            {
                why = $"{boughtItems.Length} items in one order (cap {ModConfig.MaxItemsPerOrder.Value})";
            }
            else if (__instance.buyableItemsList == null || boughtItems.Any(i => i < 0 || i >= __instance.buyableItemsList.Length))
            {
                why = "order names an item the store doesn't have";
            }
            else
            {
                low = MinOrderCost(__instance, boughtItems, out int types);
                // One credit of slack per priced variant for rounding.
                if (newGroupCredits > __instance.groupCredits - low + types)
                {
                    why = $"order costs at least {low}, but credits would go {__instance.groupCredits} -> {newGroupCredits}";
                }
                else if (RpcFirewall.TerminalDist(player, __instance) > ModConfig.TerminalRange.Value)
                {
                    why = "sender is not at the terminal";
                }
            }

            if (why is not null)
            {
                RpcFirewall.Refuse(sender, player, nameof(Terminal.BuyItemsServerRpc), why);
                RpcFirewall.ToSendStage(__instance);
                __instance.SyncGroupCreditsClientRpc(__instance.groupCredits, __instance.numberOfItemsInDropship);
                return false;
            }

            // A dropship count below the host's is only logged; a value of -1 skips the
            // comparison.
            if (numItemsInShip != -1 && numItemsInShip < __instance.numberOfItemsInDropship)
            {
                Plugin.Logger.LogWarning($"[RpcFirewall] {RpcFirewall.Who(sender, player)} reported {numItemsInShip} items in the dropship; host has {__instance.numberOfItemsInDropship}.");
            }
            if (ModConfig.FirewallLogAllowed.Value)
            {
                Plugin.Logger.LogInfo($"[RpcFirewall] allowed {nameof(Terminal.BuyItemsServerRpc)} x{boughtItems.Length} (cost {low}) from {RpcFirewall.Who(sender, player)}");
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[BuyItemsGuard] {e}");
            // Any exception lets the original RPC run.
            return true;
        }
    }
}
