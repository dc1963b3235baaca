using System;
using HarmonyLib;
using Steamworks;
using SimpleSell.Core;
using UnityEngine;

namespace SimpleSell.Features;

/// <summary>
/// Keep the pause menu's crew list identical to the real roster.
///
/// The menu list is driven by Steam lobby callbacks, so after each of them the slots are
/// compared with the client roster: a slot of a connected player shows that player, and
/// any other slot still showing a name is cleared.
/// </summary>
internal static class CrewListFix
{
    /// <summary>
    /// Mirrors the menu onto the client map, one slot at a time.
    /// </summary>
    internal static void Reconcile()
    {
        try
        {
            if (!ModConfig.FixCrewList.Value)
            {
                return;
            }

            var round = StartOfRound.Instance;
            if (round?.allPlayerScripts == null || round.ClientPlayerList == null)
            {
                return;
            }

            // Looked up on every call because the menu lives in one scene only and may not exist.
            var menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
            if (menu?.playerListSlots == null)
            {
                return; // not the menu-owning scene (main menu, etc.)
            }

            // The map's values are the slot indices of connected clients; a set makes each lookup
            // per slot cheap.
            var live = new System.Collections.Generic.HashSet<int>(round.ClientPlayerList.Values);
            // Walks only slots that exist in both arrays, so neither index runs out of range.
            int limit = Mathf.Min(menu.playerListSlots.Length, round.allPlayerScripts.Length);

            int restored = 0;
            int removed = 0;
            for (int slot = 0; slot < limit; slot++)
            {
                var entry = menu.playerListSlots[slot];
                if (entry == null)
                {
                    continue;
                }

                var player = round.allPlayerScripts[slot];
                // A zero Steam ID means the slot has no player yet, so it is treated as empty and
                // cleared.
                if (live.Contains(slot) && player != null && player.playerSteamId != 0)
                {
                    // Re-adds only on a mismatch, so a correct slot is not redrawn.
                    if (!entry.isConnected || entry.playerSteamId != player.playerSteamId)
                    {
                        menu.AddUserToPlayerList(player.playerSteamId, player.playerUsername, slot);
                        restored++;
                    }
                }
                else if (entry.isConnected || (entry.slotContainer != null && entry.slotContainer.activeSelf))
                {
                    // An empty slot is cleared even with isConnected false when its container is
                    // still visible, which catches names left behind.
                    menu.RemoveUserFromPlayerList(slot);
                    removed++;
                }
            }

            if (restored + removed > 0)
            {
                Plugin.Logger.LogInfo(
                    $"[CrewList] tidied the pause menu list: {restored} restored, {removed} leftover name(s) removed.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[CrewListFix.Reconcile] {ex}");
        }
    }

    // Additions, not replacements: each callback still runs exactly as it did.

    [HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyMemberJoined")]
    private static class LobbyMemberJoinedPatch
    {
        /// <summary>
        /// The menu is rebuilt by the vanilla callback first, and the postfix corrects what it
        /// left.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() => CrewListFix.Reconcile();
    }

    [HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyMemberLeave")]
    private static class LobbyMemberLeavePatch
    {
        [HarmonyPostfix]
        private static void Postfix() => CrewListFix.Reconcile();
    }

    /// <summary>
    /// A network disconnect may come without a Steam leave, so it is checked too.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Singleton_OnClientDisconnectCallback")]
    private static class ClientDisconnectPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => CrewListFix.Reconcile();
    }
}
