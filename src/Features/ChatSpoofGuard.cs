/*
 * Harmony prefix on HUDManager.AddPlayerChatMessageServerRpc that drops chat from unregistered
 * senders, messages posted under another player's slot, over-long messages, and bursts over the
 * rate limit.
 */
using System;
using HarmonyLib;
using SimpleSell.Core;

namespace SimpleSell.Features;

/// <summary>
/// Chat-sender validation.
/// </summary>
internal static class ChatSpoofGuard
{
    internal static bool Prefix(ref string chatMessage, int playerId)
    {
        try
        {
            if (!RpcFirewall.Remote(out ulong sender, out var player))
            {
                return true;
            }

            if (player == null)
            {
                RpcFirewall.Refuse(sender, null, nameof(HUDManager.AddPlayerChatMessageServerRpc), "sender is not a registered player yet");
                // The ref argument is emptied as well as the call being skipped, so any later
                // patch that reads the message sees no text.
                chatMessage = "";
                return false;
            }
            // The claimed slot must equal the sender's own playerClientId. A mismatch goes to
            // Forged rather than an ordinary refusal.
            if (playerId != (int)player.playerClientId)
            {
                RpcFirewall.Forged(sender, player, nameof(HUDManager.AddPlayerChatMessageServerRpc),
                    $"posted as player #{playerId}, sender is #{player.playerClientId}");
                chatMessage = "";
                return false;
            }
            // Length is checked first, and a null message passes it; the rate check runs only when
            // the length is acceptable.
            string why = chatMessage != null && chatMessage.Length > ModConfig.MaxChatLength.Value ? $"{chatMessage.Length} characters"
                       : RpcFirewall.OverRate(sender, "chat", 10, 5f) ? "rate limit 10 / 5 s"
                       : null;
            if (why is not null)
            {
                RpcFirewall.Refuse(sender, player, nameof(HUDManager.AddPlayerChatMessageServerRpc), why);
                chatMessage = "";
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[ChatSpoofGuard] {e}");
            return true;
        }
    }
}
