using System;
using HarmonyLib;
using SimpleSell.Core;
using Unity.Netcode;

namespace SimpleSell.Patches;

/// <summary>
/// Turns away anyone on the persisted ban list, and anyone whose client reports a
/// different Steam ID than Steam does for the connection.
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager), "ConnectionApproval")]
internal static class BanApprovalPatch
{
    /// <summary>
    /// Runs after vanilla approval, so it can only turn a yes into a no; an already refused request
    /// is left as it is.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(NetworkManager.ConnectionApprovalRequest request,
                                NetworkManager.ConnectionApprovalResponse response)
    {
        try
        {
            if (response == null || !response.Approved)
            {
                return;
            }

            // Zero from either lookup means no ID could be read; every check below treats zero as
            // unknown rather than as a player.
            ulong claimed = TrueSteamId.Claimed(request.Payload);
            ulong real = TrueSteamId.For(request.ClientNetworkId);

            // Every join gets recorded whether or not it is refused.
            TrueSteamId.LogJoin(request.ClientNetworkId, claimed);

            // Forged identity: Steam knows this connection by one ID and the player
            // claims another.
            if (real != 0 && claimed != 0 && real != claimed && ModConfig.RefuseForgedSteamId.Value)
            {
                response.Approved = false;
                response.Reason = "Your client reported a different Steam ID than Steam did.";
                Plugin.Logger.LogWarning(
                    $"[Ban] refused a join claiming {claimed} from real id {real}.");
                ChatUtil.Send("⚠ Blocked a player whose client lied about its Steam ID.", broadcast: false);
                return;
            }

            // Nothing banned, so there is no reason to make it here.
            if (PersistedIdList.Bans.Count == 0)
            {
                return;
            }

            // Screen the real id when there is one, and the claimed one as well.
            ulong screen = real != 0 ? real : claimed;
            // Neither ID is known, so there is nothing to screen and the vanilla decision stands.
            if (screen == 0)
            {
                // Payload absent or unreadable.
                return;
            }

            // Both IDs are checked, so a ban on either the real or the claimed ID refuses the
            // join.
            bool blocked = PersistedIdList.Bans.Contains(screen)
                || (claimed != 0 && PersistedIdList.Bans.Contains(claimed));
            if (!blocked)
            {
                return;
            }

            response.Approved = false;
            response.Reason = "You are banned from this lobby.";

            // The name is looked up by the screened ID, which may not be the ID that matched the
            // ban.
            string name = PersistedIdList.Bans.NameOf(screen);
            Plugin.Logger.LogInfo($"[Ban] rejected join from {name} ({screen}).");
            ChatUtil.Send($"⚠ Blocked banned player {name} from joining.", broadcast: false);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[BanApprovalPatch] {ex}");
        }
    }
}
