using System;
using HarmonyLib;
using SimpleSell.Features;
using Unity.Netcode;

namespace SimpleSell.Patches;

/// <summary>
/// Lets a player connect after the game has started.
///
/// gameHasStarted is never permanently changed, only hidden during the approval call
/// while the late-join window is open, and put back afterwards.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), "ConnectionApproval")]
internal static class LateJoinApprovalPatch
{
    /// <summary>
    /// Priority First runs this prefix ahead of the default-priority ones, so the flag is already
    /// hidden when they run.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(GameNetworkManager __instance, out bool __state)
    {
        __state = false; // capture so Postfix knows whether to restore

        try
        {
            if (!LateJoin.WindowOpen())
            {
                return; // pass through untouched
            }
            if (!__instance.gameHasStarted)
            {
                return; // normal approval path
            }

            // Set only when the flag was actually flipped, so the postfix never sets
            // gameHasStarted on a game that had not started.
            __state = true;
            __instance.gameHasStarted = false;
            Plugin.Logger.LogInfo("[LateJoin] allowing a join attempt (in orbit).");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[LateJoinApprovalPatch.Prefix] {ex}");
        }
    }

    /// <summary>
    /// Priority Last runs this postfix after the others, so they still see the hidden flag and it is
    /// restored last.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(
        GameNetworkManager __instance,
        bool __state,
        NetworkManager.ConnectionApprovalResponse response)
    {
        try
        {
            if (__state) // we hid it, put it back, response is already resolved
            {
                __instance.gameHasStarted = true;
            }

            if (response == null || response.Approved)
            {
                return; // nothing to do
            }
            // Matched against vanilla's exact refusal text; any other reason, such as a ban, is
            // kept unchanged.
            if (response.Reason != "Game has already started!")
            {
                return; // refused for a different reason; don't touch it
            }

            // Still refused: explain it rather than silently passing through vanilla.
            string reason = LateJoin.RefusalReason();
            // A null reason means there is no better explanation, and vanilla's text stays.
            if (reason != null)
            {
                response.Reason = reason;
                Plugin.Logger.LogInfo($"[LateJoin] refused a join: {reason}");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[LateJoinApprovalPatch.Postfix] {ex}");
        }
    }
}
