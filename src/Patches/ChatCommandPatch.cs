using HarmonyLib;
using System;

namespace SimpleSell.Patches
{
    /// <summary>
    /// Clients' chat reaches the host through this RPC; the host's own messages take the
    /// AddTextToChatOnServer path instead.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "AddPlayerChatMessageServerRpc")]
    internal static class WhitelistChatPatch
    {
        /// <summary>
        /// Runs trusted clients' commands on the host; returning false stops vanilla broadcasting the "/x" text.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(string chatMessage, int playerId)
        {
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                // Only the host may run commands for clients; on a client this patch always lets
                // vanilla proceed.
                if (nm == null || !nm.IsHost) return true;

                string cmd = Core.LobbyBridge.CommandText(chatMessage);
                if (cmd == null) return true; // not a command
                // Host messages are left alone here because ChatCommandPatch already routes them,
                // so routing twice would run a command twice.
                if (CommandRouter.IsSenderTheHost(playerId)) return true; // host's own message: vanilla

                var players = StartOfRound.Instance?.allPlayerScripts;
                // playerId comes from the sender, so it is range-checked before indexing into the
                // player array.
                if (players == null || playerId < 0 || playerId >= players.Length) return true;
                var player = players[playerId];
                if (player == null || !player.isPlayerControlled) return true;
                // Trusted clients only, and playerId must be the real sender's where the RPC handler recorded it.
                if (Features.RpcFirewall.RemoteSender(out ulong sender) && sender != player.actualClientId) return true;
                if (!Core.LobbyBridge.IsTrustedClient(player.actualClientId)) return true;
                // Bank sales are left to vanilla.
                if (CommandRouter.SimpleHQLoaded)
                {
                    // With SimpleHQ loaded, its bank sale words go through vanilla untouched so
                    // SimpleHQ can handle them.
                    var bankWords = cmd.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (CommandRouter.IsBankSale(bankWords))
                        return true;
                }

                string firstWord = System.Linq.Enumerable.FirstOrDefault(cmd.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)) ?? "";
                string verb = CommandRouter.CanonicalVerb(firstWord.ToLowerInvariant());
                // Unknown verbs pass through as ordinary chat.
                if (verb == null) return true;
                // Lobby verbs belong to SimpleLobby and are not handled here.
                if (CommandRouter.IsLobbyVerb(verb)) return true;
                // "help" is always allowed so a trusted client can find out what it may run.
                if (verb != "help" && !Core.LobbyBridge.IsCommandAllowed(verb))
                {
                    ChatUtil.Send($"'{verb}' is host-only.", true);
                    // Refused commands are not broadcast, so the command text never appears in
                    // everyone's chat.
                    return false;
                }

                Plugin.Logger?.LogInfo($"[Whitelist] {player.playerUsername} ran /{cmd}");
                // Replies go to the whole lobby under the invoker's name only while Route runs;
                // the finally block clears this shared state even if Route throws.
                ChatUtil.BroadcastReplies = true;
                ChatUtil.InvokerName = player.playerUsername;
                ChatUtil.Invoker = player;
                bool routed;
                try { routed = CommandRouter.Route(cmd); }
                finally { ChatUtil.BroadcastReplies = false; ChatUtil.InvokerName = null; ChatUtil.Invoker = null; }
                return !routed; // stop vanilla from broadcasting the command text to everyone anyway
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[WhitelistChatPatch] {e}");
                // On any error the message falls through to vanilla, so chat keeps working.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(HUDManager), "AddTextToChatOnServer")]
    internal static class ChatCommandPatch
    {
        // We intercept prefixed messages from the host's own chat box.
        // Non-command messages pass through untouched so normal host chat is unaffected.
        [HarmonyPrefix]
        private static bool Prefix(string chatMessage, int playerId)
        {
            try
            {
                Plugin.Logger.LogDebug($"[ChatPatch] playerId={playerId} msg={chatMessage}");
                if (string.IsNullOrEmpty(chatMessage)) return true;
                // Anything without the configured prefix is normal chat and passes straight
                // through.
                if (!chatMessage.StartsWith(ModConfig.CommandPrefix.Value)) return true;
                // Only honor the host's own messages — never a client's.
                if (!CommandRouter.IsSenderTheHost(playerId)) return true;

                // Example: with prefix "/", "/sell all " becomes "sell all".
                string stripped = chatMessage.Substring(ModConfig.CommandPrefix.Value.Length).Trim();
                bool routed = CommandRouter.Route(stripped);

                return !routed; // suppress vanilla echo/processing when routed, pass through otherwise
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[ChatCommandPatch] {e}");
                return true; // never break normal chat on error
            }
        }
    }
}
