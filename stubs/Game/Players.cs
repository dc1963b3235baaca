// Stand-in for the game's players and network session (PlayerControllerB, GameNetworkManager):
// plain fields and the item-drop RPCs as a plain parent-and-position change.
using System;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isHostPlayerObject;
        public bool isTypingChat;
        public bool isPlayerDead;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public int currentItemSlot;
        public Camera gameplayCamera;
        public bool disconnectedMidGame;

        /// <summary>The player puts the held item down on a surface (a parent and a local position).</summary>
        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            placeObject.transform.SetParent(parentObject, false);
            placeObject.transform.localPosition = positionOffset;
            placeObject.isHeld = false;
            placeObject.heldByPlayerOnServer = false;
        }

        /// <summary>The player lets go of the held item: it lies on the ship floor (ship-local position) or loose in the world.</summary>
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            dropObject.transform.SetParent(droppedInElevator && StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null, false);
            dropObject.targetFloorPosition = targetFloorPosition;
            dropObject.isInElevator = droppedInElevator;
            dropObject.isInShipRoom = droppedInShipRoom;
            dropObject.isHeld = false;
            dropObject.heldByPlayerOnServer = false;
            dropObject.transform.localPosition = targetFloorPosition;
        }

        public void PlaceObjectClientRpc(NetworkObjectReference parentObjectReference, Vector3 placePositionOffset, bool matchRotationOfParent, NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out var item)) return;
            Transform parent = parentObjectReference.TryGet(out var p) ? p.transform : null;
            PlaceGrabbableObject(parent, placePositionOffset, matchRotationOfParent, item.GetComponent<GrabbableObject>());
        }

        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject, int floorYRot)
        {
            if (!grabbedObject.TryGet(out var item)) return;
            var obj = item.GetComponent<GrabbableObject>();
            Transform parent = droppedInElevator && StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            obj.transform.SetParent(parent, false);
            SetObjectAsNoLongerHeld(droppedInElevator, droppedInShipRoom, targetFloorPosition, obj, floorYRot);
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;

    // The Steam lobby and joining: approval (payload "version,steamId"), lobby data, member callbacks.
    public bool gameHasStarted;
    public Steamworks.Data.Lobby? currentLobby;
    public HostSettings lobbyHostSettings = new HostSettings();
    public string steamLobbyName = "";

    /// <summary>A client asks to join: refused once the game has started, or when its id was kicked.</summary>
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        string[] parts = System.Text.Encoding.ASCII.GetString(request.Payload ?? new byte[0]).Split(',');
        ulong steamId = parts.Length > 1 && ulong.TryParse(parts[1], out ulong id) ? id : 0;
        // Only the Steam id after the comma is read, and the version before it is ignored; the
        // game itself also refuses a client whose version differs from the host's.
        response.Reason = gameHasStarted ? "Game has already started!"
            : StartOfRound.Instance != null && StartOfRound.Instance.KickedClientIds.Contains(steamId) ? "You cannot rejoin after being kicked."
            : null;
        response.Approved = response.Reason == null;
        response.CreatePlayerObject = false;
    }

    public void SteamMatchmaking_OnLobbyCreated(Steamworks.Result result, Steamworks.Data.Lobby lobby)
    {
        if (result != Steamworks.Result.OK) return;
        currentLobby = lobby;
        lobby.SetData("name", steamLobbyName);
        lobby.SetData("joinable", "true");
        lobby.SetData("dmods", "t");
    }

    /// <summary>A Steam member joined: the pause menu lists the player with that Steam id.</summary>
    public void SteamMatchmaking_OnLobbyMemberJoined(Steamworks.Data.Lobby lobby, ulong memberSteamId)
    {
        var players = StartOfRound.Instance?.allPlayerScripts ?? new GameNetcodeStuff.PlayerControllerB[0];
        int slot = Array.FindIndex(players, p => p != null && p.playerSteamId == memberSteamId);
        if (slot >= 0) UnityEngine.Object.FindObjectOfType<QuickMenuManager>()?.AddUserToPlayerList(memberSteamId, players[slot].playerUsername, slot);
    }

    public void SteamMatchmaking_OnLobbyMemberLeave(Steamworks.Data.Lobby lobby, ulong memberSteamId)
    {
        var menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
        int slot = menu == null ? -1 : Array.FindIndex(menu.playerListSlots, s => s.playerSteamId == memberSteamId);
        if (slot >= 0) menu.RemoveUserFromPlayerList(slot);
    }

    /// <summary>A client's network connection ended: its seat is freed (the pause menu is left to Steam's callbacks).</summary>
    public void Singleton_OnClientDisconnectCallback(ulong clientId)
    {
        var round = StartOfRound.Instance;
        if (round == null || !round.ClientPlayerList.TryGetValue(clientId, out int slot)) return;
        round.ClientPlayerList.Remove(clientId);
        round.allPlayerScripts[slot].isPlayerControlled = false;
        round.allPlayerScripts[slot].disconnectedMidGame = gameHasStarted;
    }

    public void SetLobbyJoinable(bool joinable) => currentLobby?.SetData("joinable", joinable ? "true" : "false");

    public void LeaveLobbyAtGameStart()
    {
        if (currentLobby == null) return;
        currentLobby = null;
        Console.WriteLine("[lobby] the host left the Steam lobby (game started)");
    }
}
