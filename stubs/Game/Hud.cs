// Stand-in for the game's HUD (chat box, chat lines, credits popup): plain bodies that print each
// chat line ("[chat] …" local, "[chat all] …" to everyone) and keep it in a list tests can read.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }

    /// <summary>Every chat line shown on the host, oldest first.</summary>
    public static readonly List<string> ChatLines = new List<string>();

    public TMP_InputField chatTextField;
    public Image itemOnlySlotIcon;
    public Image[] itemSlotIcons = new Image[4];
    public TextMeshProUGUI moneyRewardsListText;
    public TextMeshProUGUI moneyRewardsTotalText;
    public RectTransform rewardsContent;
    public Animator moneyRewardsAnimator;

    private void Awake() => Instance = this;

    private static void Show(string line)
    {
        ChatLines.Add(line);
        Console.WriteLine(line);
    }

    private static string NameOf(int playerId)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        return players != null && playerId >= 0 && playerId < players.Length && players[playerId] != null
            ? players[playerId].playerUsername : "Player #" + playerId;
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
        => Show("[chat] " + (string.IsNullOrEmpty(nameOfUserWhoTyped) ? "" : nameOfUserWhoTyped + ": ") + chatMessage);

    public void AddTextMessageServerRpc(string chatMessage) => Show("[chat all] " + chatMessage);

    /// <summary>A player's line, posted by the host to everyone.</summary>
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1)
        => Show("[chat all] " + (playerId >= 0 ? NameOf(playerId) + ": " : "") + chatMessage);

    /// <summary>A client's chat line reaching the host.</summary>
    public void AddPlayerChatMessageServerRpc(string chatMessage, int playerId)
        => Show("[chat all] " + NameOf(playerId) + ": " + chatMessage);

    /// <summary>The chat key: the local player starts typing into the box.</summary>
    public void EnableChat_performed()
    {
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local == null || local.isPlayerDead) return;
        local.isTypingChat = true;
        chatTextField.text = "";
    }

    /// <summary>Enter in the chat box: vanilla sends a line shorter than 50 characters.</summary>
    public void SubmitChat_performed()
    {
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local == null || !local.isTypingChat) return;
        string text = chatTextField.text;
        if (!string.IsNullOrEmpty(text) && text.Length < 50)
            AddTextToChatOnServer(text, (int)local.playerClientId);
        chatTextField.text = "";
        local.isTypingChat = false;
    }

    public void DisplayCreditsEarning(int creditsEarned, GrabbableObject[] objectsSold, int newGroupCredits)
        => Console.WriteLine($"[popup] +{creditsEarned} credits ({objectsSold?.Length ?? 0} items), {newGroupCredits} total");

    /// <summary>A client's chat line reaches the host.</summary>
    private static void __rpc_handler_323801329(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out string chatMessage);
        reader.ReadValueSafe(out int playerId);
        ((HUDManager)target).AddPlayerChatMessageServerRpc(chatMessage, playerId);
    }

    /// <summary>AddTextMessageClientRpc arriving on a client: the line shows in its chat.</summary>
    private static void __rpc_handler_1568596901(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool _);
        reader.ReadValueSafe(out string chatMessage);
        ((HUDManager)target).AddChatMessage(chatMessage);
    }
}
