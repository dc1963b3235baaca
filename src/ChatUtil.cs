using System;
using GameNetcodeStuff;
using Unity.Netcode;

namespace SimpleSell
{
    /// <summary>Sends chat as "SimpleSell: ..." and routes public results through the host RPC.</summary>
    internal static class ChatUtil
    {
        // When set, every Send goes to all players.
        internal static bool BroadcastReplies;

        // The player who typed the command in the current scope (null = unknown).
        internal static string InvokerName;
        internal static PlayerControllerB Invoker;

        // Always local, even while BroadcastReplies is set.
        internal static void SendPrivate(string message)
        {
            // Save and restore the flag so a private reply inside a broadcast scope leaves
            // BroadcastReplies as it was, even if Send throws.
            bool saved = BroadcastReplies; BroadcastReplies = false;
            try { Send(message, broadcast: false); } finally { BroadcastReplies = saved; }
        }

        // broadcast=true asks the host to push the message to every player.
        internal static void Send(string message, bool broadcast = false)
        {
            try
            {
                // The global flag overrides the caller's argument. It can only widen a reply to
                // everyone, never narrow a broadcast to local.
                if (BroadcastReplies) broadcast = true;
                HUDManager hud = HUDManager.Instance;
                // With no HUD instance the message is dropped silently.
                if (hud == null) return;
                string text = "<color=#7ec8ff>SimpleSell</color>: <color=#e8e86a>" + message + "</color>";
                // This goes through the host as a server RPC, so every player sees it rather than
                // just this client.
                if (broadcast) hud.AddTextMessageServerRpc(text);
                else hud.AddChatMessage(text, "", -1, false);
            }
            catch (Exception e) { Plugin.Logger.LogError("[ChatUtil.Send] " + e); }
        }

        // Uncolored variant.
        internal static void SendRaw(string message, bool broadcast = false)
        {
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return;
                if (broadcast) hud.AddTextMessageServerRpc(message);
                else hud.AddChatMessage(message, "", -1, false);
            }
            catch (Exception e) { Plugin.Logger.LogError("[ChatUtil.SendRaw] " + e); }
        }

        // Splits long reports over multiple chat messages, breaking at separator runs.
        internal static void SendChunked(string message, bool broadcast = false, int maxLen = 120)
        {
            // Null or empty input sends nothing, not even a blank line.
            if (string.IsNullOrEmpty(message)) return;
            while (message.Length > maxLen)
            {
                // Prefer cutting at the last '·' or ',' at or before maxLen. A cut in the first
                // half would leave tiny chunks, so it falls back to a space and then a hard cut.
                // With maxLen 120, any separator below index 60 is rejected.
                int cut = message.LastIndexOfAny(new[] { '·', ',' }, maxLen);
                if (cut < maxLen / 2) cut = message.LastIndexOf(' ', maxLen);
                if (cut < maxLen / 2) cut = maxLen;
                Send(message.Substring(0, cut).TrimEnd(), broadcast);
                // Drop leading separators so the next chunk doesn't open with "· " or ", ".
                message = message.Substring(cut).TrimStart(' ', ',', '·');
            }
            if (message.Length > 0) Send(message, broadcast);
        }
    }
}
