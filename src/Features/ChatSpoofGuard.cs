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
            if (!RpcFirewall.Remote(out ulong sender, out var p))
            {
                return true;
            }

            if (p == null)
            {
                RpcFirewall.Refuse(sender, null, nameof(HUDManager.AddPlayerChatMessageServerRpc), "sender is not a registered player yet");
                chatMessage = "";
                return false;
            }
            if (playerId != (int)p.playerClientId)
            {
                RpcFirewall.Forged(sender, p, nameof(HUDManager.AddPlayerChatMessageServerRpc),
                    $"posted as player #{playerId}, sender is #{p.playerClientId}");
                chatMessage = "";
                return false;
            }
            string why = chatMessage != null && chatMessage.Length > ModConfig.MaxChatLength.Value ? $"{chatMessage.Length} characters"
                       : RpcFirewall.OverRate(sender, "chat", 10, 5f) ? "rate limit 10 / 5 s"
                       : null;
            if (why is not null)
            {
                RpcFirewall.Refuse(sender, p, nameof(HUDManager.AddPlayerChatMessageServerRpc), why);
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
