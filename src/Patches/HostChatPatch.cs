using System;
using HarmonyLib;
using SimpleSell.Core;
using SimpleSell.Features;
using TMPro;

namespace SimpleSell.Patches;

/// <summary>
/// Lets the host type and send chat messages longer than the game's 50 characters.
/// </summary>
[HarmonyPatch]
internal static class HostChatPatch
{
    private static bool IsHost
    {
        get
        {
            var net = Unity.Netcode.NetworkManager.Singleton;
            return net != null && net.IsHost;
        }
    }

    /// <summary>
    /// Raises the chat box limit for the host when the chat opens; everyone else gets the
    /// prefab's limit back.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "EnableChat_performed")]
    [HarmonyPostfix]
    private static void OpenChat(HUDManager __instance)
    {
        try
        {
            var field = __instance.chatTextField;
            if (field == null)
            {
                return;
            }

            // Read only once, on the first open, so the host's raised limit is never saved as the
            // prefab value.
            if (_prefabLimit == int.MinValue)
            {
                _prefabLimit = field.characterLimit;
            }

            // Applied on every open, so a player who stops being host goes back to the prefab
            // limit.
            field.characterLimit = IsHost ? ModConfig.HostChatLimit.Value : _prefabLimit;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[HostChatPatch.OpenChat] {ex}");
        }
    }

    /// <summary>
    /// Sends a host message of 50 characters or more itself and empties the chat box, so
    /// vanilla's length check never sees it.
    /// </summary>
    [HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Submit(HUDManager __instance)
    {
        // A prefix that never skips vanilla; it only empties the box so vanilla has nothing left
        // to send.
        try
        {
            if (!IsHost || __instance.chatTextField == null)
            {
                return;
            }

            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || !local.isTypingChat || !local.isHostPlayerObject || local.isPlayerDead)
            {
                return;
            }

            string text = __instance.chatTextField.text;
            // Shorter text is left to vanilla, which sends it normally.
            if (string.IsNullOrEmpty(text) || text.Length < 50)
            {
                return;
            }

            int limit = ModConfig.HostChatLimit.Value;
            // Longer text is cut to the configured limit; for example, 300 characters with a limit
            // of 200 sends the first 200.
            if (text.Length > limit)
            {
                text = text.Substring(0, limit);
            }

            // Emptied before sending so vanilla's submit, running next, finds no text and does not
            // send it a second time.
            __instance.chatTextField.text = "";
            __instance.AddTextToChatOnServer(text, (int)local.playerClientId);

            string prefix = ModConfig.CommandPrefix.Value;
            // Commands get no note; other long messages get one, shown only locally.
            if (!text.StartsWith(prefix) && !text.StartsWith("!") && !text.StartsWith("/"))
            {
                ChatUtil.SendRaw(
                    "<color=#8a8a8a>(Only you see that: the game doesn't send chat over 50 characters.)</color>",
                    broadcast: false);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[HostChatPatch.Submit] {ex}");
        }
    }

    /// <summary>
    /// The prefab's box limit, read once because the field is static. Int.MinValue
    /// stands for "not read yet" since a real limit is never negative.
    /// </summary>
    private static int _prefabLimit = int.MinValue;
}
