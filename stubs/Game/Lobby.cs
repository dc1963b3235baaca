// Stand-in for the game's lobby pieces: the host's lobby settings and the pause menu's crew list
// (QuickMenuManager and its slots), which prints each change ("[menu] crew slot N: …").
using System;
using UnityEngine;

public class HostSettings
{
    public bool isLobbyPublic = true;
}

public class PlayerListSlot
{
    public GameObject slotContainer;
    public bool isConnected;
    public ulong playerSteamId;
    public string username = "";
}

public class QuickMenuManager : MonoBehaviour
{
    public PlayerListSlot[] playerListSlots = new PlayerListSlot[0];

    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId)
    {
        if (playerObjectId < 0 || playerObjectId >= playerListSlots.Length) return;
        var slot = playerListSlots[playerObjectId];
        slot.isConnected = true;
        slot.playerSteamId = steamId;
        slot.username = playerName;
        slot.slotContainer?.SetActive(true);
        Console.WriteLine($"[menu] crew slot {playerObjectId}: {playerName}");
    }

    public void RemoveUserFromPlayerList(int playerObjectId)
    {
        if (playerObjectId < 0 || playerObjectId >= playerListSlots.Length) return;
        var slot = playerListSlots[playerObjectId];
        slot.isConnected = false;
        slot.playerSteamId = 0;
        slot.username = "";
        slot.slotContainer?.SetActive(false);
        Console.WriteLine($"[menu] crew slot {playerObjectId}: (empty)");
    }
}
