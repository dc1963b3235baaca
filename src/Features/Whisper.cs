/*
 * Sends one chat line to a single client by writing the HUDManager ClientRpc message by hand with
 * Netcode's internal send methods and a target list of one id. Available checks once, by
 * reflection, that the game defines the handler for that RPC hash, and To refuses to send without
 * it. To styles the text, shows it locally when the target is the host itself, and otherwise sends
 * it and echoes a grey copy to the host.
 */
using System;
using System.Linq;
using HarmonyLib;
using SimpleSell.Core;
using Unity.Netcode;

namespace SimpleSell.Features;

/// <summary>
/// Private messages from the host's lobby guard to one player.
/// Sends HUDManager.AddTextMessageClientRpc to a single target client, so only
/// that player sees the line; the host gets an echo in its own chat. If this
/// game build has no handler for the RPC, messages are only logged.
/// </summary>
internal static class Whisper
{
    /// <summary>
    /// RPC hash of HUDManager.AddTextMessageClientRpc. It must match both the handler name checked
    /// in Available and the hash that receiving clients dispatch on.
    /// </summary>
    internal const uint AddTextMessageClientRpcHash = 1568596901u;

    /// <summary>
    /// Null until the first read; the reflection check and its warning then run only once.
    /// </summary>
    static bool? _available;
    internal static bool Available
    {
        get
        {
            if (_available == null)
            {
                _available = AccessTools.Method(
                          typeof(HUDManager),
                          "__rpc_handler_" + AddTextMessageClientRpcHash) is not null;
                if (_available == false)
                {
                    Plugin.Logger.LogWarning("[Whisper] HUDManager has no __rpc_handler_1568596901 in this game build: private messages are disabled (they'd be logged only).");
                }
            }
            return _available.Value;
        }
    }

    /// <summary>Same label the Chat reply path uses.</summary>
    internal static string Style(string text) =>
        "<color=#ff6a4d>[Lobby Guard]</color> <color=#ffd9a0>" + text + "</color>";

    /// <summary>
    /// One message that only client <paramref name="clientId"/> receives, with
    /// the guard's chat label. Server-side only. Returns false when the message
    /// could not be delivered (not host, target not connected, handler missing).
    /// </summary>
    internal static bool To(ulong clientId, string text, bool echoToHost = true)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            var hud = HUDManager.Instance;
            // Only the server sends. Empty text or a missing HUD returns false without logging
            // anything.
            if (nm == null || !nm.IsServer || hud == null || string.IsNullOrEmpty(text))
            {
                return false;
            }
            var line = Style(text);
            var who = LobbyGuard.ResolveName(clientId);

            // The host's own id needs no network message.
            if (clientId == nm.LocalClientId)
            {
                // The host itself: show it locally.
                hud.AddChatMessage(line, "");
                return true;
            }
            if (!Available
                || hud.NetworkObject == null || !hud.NetworkObject.IsSpawned
                || !nm.ConnectedClients.ContainsKey(clientId))
            {
                Plugin.Logger.LogInfo($"[Whisper] not delivered to {who} ({clientId}): {text}");
                return false;
            }

            var crp = new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId } },
            };

            // Clear the exec stage for the send and restore it afterwards.
            var saved = hud.__rpc_exec_stage;
            hud.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
            try
            {
                var writer = hud.__beginSendClientRpc(
                    AddTextMessageClientRpcHash, crp, RpcDelivery.Reliable);
                // The payload is a true flag followed by the styled string; that order must match
                // what the game's handler reads.
                bool hasMessage = true;
                writer.WriteValueSafe(in hasMessage, default);
                writer.WriteValueSafe(line, false);
                hud.__endSendClientRpc(
                    ref writer, AddTextMessageClientRpcHash, crp, RpcDelivery.Reliable);
            }
            finally
            {
                // This is in finally, so the saved stage comes back even when writing or sending
                // throws.
                hud.__rpc_exec_stage = saved;
            }

            Plugin.Logger.LogInfo($"[Whisper] -> {who} ({clientId}): {text}");
            // The echo names the recipient and is grey, so the host can tell it apart from
            // ordinary chat.
            if (echoToHost)
            {
                hud.AddChatMessage(
                    $"<color=#8a8a8a>(to {who} only)</color> {line}", "");
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Whisper] {e}");
            return false;
        }
    }
}
