/*
 * Harmony prefix on StartOfRound.ChangeLevelServerRpc that vets a remote route change before it
 * runs. Credits are read from the scene's Terminal, so without a Terminal the call passes
 * unchecked. The request must come from a registered player within the rate limit and name an
 * existing level. It must also arrive while the ship is in orbit, leave no more credits than the
 * route price allows, and come from someone at the terminal. A refusal skips the original and
 * sends CancelChangeLevelClientRpc with the host's credit total.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleSell.Core;
using UnityEngine;

namespace SimpleSell.Features;

/// <summary>
/// Route-change validation.
/// </summary>
internal static class ChangeLevelGuard
{
    internal static bool Prefix(StartOfRound __instance, int levelID, int newGroupCreditsAmount)
    {
        try
        {
            if (!RpcFirewall.Remote(out ulong sender, out var player))
            {
                return true;
            }
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (term == null)
            {
                return true;
            }

            string why = null;
            if (player == null)
            {
                why = "sender is not a registered player yet";
            }
            else if (RpcFirewall.OverRate(sender, "route", 4, 5f))
            {
                why = "rate limit 4 / 5 s";
            }
            else if (__instance.levels == null || levelID < 0 || levelID >= __instance.levels.Length)
            {
                why = $"no level #{levelID}";
            }
            else if (!__instance.inShipPhase)
            {
                why = "ship is not in orbit";
            }
            else
            {
                int price = RpcFirewall.RoutePrice(levelID);
                // Unlike purchases there is no rounding slack: with 800 credits and a route
                // costing 550, a claim of 250 passes and 251 is refused.
                if (price >= 0 && newGroupCreditsAmount > term.groupCredits - price)
                {
                    why = $"route costs {price}, but credits would go {term.groupCredits} -> {newGroupCreditsAmount}";
                }
                else if (price < 0 && newGroupCreditsAmount > term.groupCredits)
                {
                    why = $"credits would rise {term.groupCredits} -> {newGroupCreditsAmount}";
                }
                else if (RpcFirewall.TerminalDist(player, term) > ModConfig.TerminalRange.Value)
                {
                    why = "sender is not at the terminal";
                }
            }

            if (why is not null)
            {
                RpcFirewall.Refuse(sender, player, nameof(StartOfRound.ChangeLevelServerRpc), why);
                RpcFirewall.ToSendStage(__instance);
                __instance.CancelChangeLevelClientRpc(term.groupCredits);
                return false;
            }
            if (ModConfig.FirewallLogAllowed.Value)
            {
                Plugin.Logger.LogInfo($"[RpcFirewall] allowed {nameof(StartOfRound.ChangeLevelServerRpc)} -> level {levelID} from {RpcFirewall.Who(sender, player)}");
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[ChangeLevelGuard] {e}");
            return true;
        }
    }
}
