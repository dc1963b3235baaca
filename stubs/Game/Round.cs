// Stand-in for the game's round state (StartOfRound, TimeOfDay, RoundManager, levels, the
// magnet and the Sapsucker nest): plain fields that the host sets, and plain state changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel
{
    public int levelID;
    public string PlanetName = "";
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool planetHasTime = true;
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class IndoorMapType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool initialBoolState;
    public bool setInitialState;
    public void SetInitialState() { }
    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1) { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform elevatorTransform;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Transform shipDoorNode;
    public Collider shipInnerRoomBounds;
    public NetworkObject shipAnimatorObject;
    public int collidersAndRoomMaskAndDefault = ~0;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool gameHasStarted;
    public bool allPlayersDead;
    public bool isChallengeFile;
    public float companyBuyingRate = 1f;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AllItemsList allItemsList;
    public Animator shipDoorsAnimator;
    public bool shipDoorsEnabled;

    public bool magnetOn;
    public AnimatedObjectTrigger magnetLever;
    public bool isObjectAttachedToMagnet;
    public VehicleController attachedVehicle;

    private void Awake() => Instance = this;

    /// <summary>The round object starts when the ship scene loads.</summary>
    public void Start() { }

    /// <summary>The ship reaches orbit after leaving a moon.</summary>
    public void ShipHasLeft()
    {
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
    }

    public void SetMagnetOn(bool on) { magnetOn = on; SetMagnetOnClientRpc(on); }
    public void SetMagnetOnClientRpc(bool on) => magnetOn = on;

    // Lobby and RPC firewall: the connected players' seats, kicks, the lever's start, unlockables.
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public List<ulong> KickedClientIds = new List<ulong>();
    public UnlockablesList unlockablesList = new UnlockablesList();

    /// <summary>The lever's landing: the ship leaves orbit; the game has started, the Steam lobby closes.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        var gnm = GameNetworkManager.Instance;
        if (gnm == null) return;
        gnm.gameHasStarted = true;
        gnm.LeaveLobbyAtGameStart();
        gnm.SetLobbyJoinable(false);
    }

    public void ShipLeave() => shipIsLeaving = true;
    public void SetShipReadyToLand() { }

    /// <summary>The host has connected a client: it takes the first free seat.</summary>
    public void OnClientConnect(ulong clientId)
    {
        int slot = Array.FindIndex(allPlayerScripts, p => p != null && !p.isPlayerControlled);
        if (slot >= 0) OnPlayerConnectedClientRpc(clientId, slot);
    }

    /// <summary>Everyone learns of the new player; vanilla re-rolls every level's weather here.</summary>
    public void OnPlayerConnectedClientRpc(ulong clientId, int assignedPlayerObjectId)
    {
        var p = allPlayerScripts[assignedPlayerObjectId];
        p.actualClientId = clientId;
        p.isPlayerControlled = true;
        ClientPlayerList[clientId] = assignedPlayerObjectId;
        // This stub steps each level's weather to the next enum value instead of re-rolling it at
        // random, and Eclipsed wraps to None: None becomes DustClouds, Rainy becomes Stormy and
        // Eclipsed becomes None.
        foreach (var level in levels)
            if (level != null) level.currentWeather = level.currentWeather == LevelWeatherType.Eclipsed ? LevelWeatherType.None : level.currentWeather + 1;
        Console.WriteLine($"[net] {p.playerUsername} (client {clientId}) connected as player #{assignedPlayerObjectId}; weather re-rolled: "
            + string.Join(", ", levels.Where(l => l != null).Select(l => l.PlanetName + " " + l.currentWeather)));
    }

    public void KickPlayer(int playerObjToKick)
    {
        var p = allPlayerScripts[playerObjToKick];
        if (p == null || !p.isPlayerControlled) return;
        if (!KickedClientIds.Contains(p.playerSteamId)) KickedClientIds.Add(p.playerSteamId);
        NetworkManager.Singleton.DisconnectClient(p.actualClientId, "kicked");
    }

    public void StartGameServerRpc() => StartGame();

    /// <summary>The lever is pulled on a moon: the ship leaves.</summary>
    public void EndGameServerRpc(int playerClientId)
    {
        ShipLeave();
        Console.WriteLine($"[round] player #{playerClientId} ends the day: the ship is leaving");
    }

    public void PlayerLoadedServerRpc(ulong clientId) => Console.WriteLine($"[net] client {clientId} has loaded");

    /// <summary>An unlockable is bought: vanilla takes the credits as sent and tells everyone.</summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount) => BuyShipUnlockableClientRpc(newGroupCreditsAmount, unlockableID);

    /// <summary>Everyone takes the credits; the unlockable is the crew's (-1: the purchase failed).</summary>
    public void BuyShipUnlockableClientRpc(int newGroupCreditsAmount, int unlockableID)
    {
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        if (unlockableID < 0) return;
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
        Console.WriteLine($"[ship] {unlockablesList.unlockables[unlockableID].unlockableName} bought: {newGroupCreditsAmount} credits left");
    }

    /// <summary>A stored unlockable comes out of storage: its furniture is back in the ship.</summary>
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        var u = unlockablesList.unlockables[unlockableID];
        u.inStorage = false;
        u.shipObject?.SetActive(true);
        Console.WriteLine($"[ship] {u.unlockableName} taken out of storage");
    }

    /// <summary>The ship is routed to another moon: vanilla takes the credits as sent.</summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        currentLevel = levels[levelID];
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        Console.WriteLine($"[route] the ship is routed to {currentLevel.PlanetName}: {newGroupCreditsAmount} credits left");
    }

    /// <summary>A route change did not happen: everyone's credits go back.</summary>
    public void CancelChangeLevelClientRpc(int newGroupCreditsAmount)
    {
        FindObjectOfType<Terminal>().groupCredits = newGroupCreditsAmount;
        Console.WriteLine($"[route] route change cancelled: {newGroupCreditsAmount} credits");
    }

    // The game's debug RPCs.
    public void Debug_EnableTestRoomServerRpc() => Console.WriteLine("[debug] test room enabled");
    public void Debug_ToggleAllowDeathServerRpc() => Console.WriteLine("[debug] player death toggled");

    public void Debug_ReviveAllPlayersServerRpc()
    {
        foreach (var p in allPlayerScripts) if (p != null) p.isPlayerDead = false;
        Console.WriteLine("[debug] all players revived");
    }

    /// <summary>
    /// These handlers call the RPC method directly, while the game's handlers set __rpc_exec_stage
    /// to Execute around the call and reset it afterwards.
    /// </summary>
    private static void __rpc_handler_963024962(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        => ((StartOfRound)target).StartGameServerRpc();

    private static void __rpc_handler_4204415698(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int playerClientId);
        ((StartOfRound)target).EndGameServerRpc(playerClientId);
    }

    private static void __rpc_handler_3318989508(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out ulong clientId);
        ((StartOfRound)target).PlayerLoadedServerRpc(clientId);
    }

    private static void __rpc_handler_1631503181(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int unlockableID);
        reader.ReadValueSafe(out int newGroupCreditsAmount);
        ((StartOfRound)target).BuyShipUnlockableServerRpc(unlockableID, newGroupCreditsAmount);
    }

    private static void __rpc_handler_2665299067(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int unlockableID);
        ((StartOfRound)target).ReturnUnlockableFromStorageServerRpc(unlockableID);
    }

    private static void __rpc_handler_313333872(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int levelID);
        reader.ReadValueSafe(out int newGroupCreditsAmount);
        ((StartOfRound)target).ChangeLevelServerRpc(levelID, newGroupCreditsAmount);
    }

    private static void __rpc_handler_279577699(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        => ((StartOfRound)target).Debug_EnableTestRoomServerRpc();

    private static void __rpc_handler_2929968201(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        => ((StartOfRound)target).Debug_ToggleAllowDeathServerRpc();

    private static void __rpc_handler_2528297891(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        => ((StartOfRound)target).Debug_ReviveAllPlayersServerRpc();
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; set; }

    public int hour;
    public int numberOfHours = 16;
    public float globalTime;
    public float totalTime = 900f;
    public float globalTimeAtEndOfDay = 900f;
    public float normalizedTimeOfDay;
    public float timeUntilDeadline = 2700f;
    public int daysUntilDeadline = 3;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;

    private void Awake() => Instance = this;

    /// <summary>Each frame: the time of day and the clock's hour follow the global time.</summary>
    public void Update()
    {
        normalizedTimeOfDay = globalTime / totalTime;
        hour = (int)(normalizedTimeOfDay * numberOfHours);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public int currentDungeonType;
    public float totalScrapValueInLevel;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public Transform VehiclesContainer;

    private void Awake() => Instance = this;

    /// <summary>Every player has finished generating the moon's level: the ship lands, its doors
    /// opening a few seconds later.</summary>
    public void FinishGeneratingNewLevelClientRpc() => StartCoroutine(OpenShipDoorsAfterLanding());

    private IEnumerator OpenShipDoorsAfterLanding()
    {
        var round = StartOfRound.Instance;
        round.shipDoorsEnabled = false;
        round.shipDoorsAnimator.SetBool("Closed", true);
        yield return new WaitForSeconds(5f);
        round.shipDoorsEnabled = true;
        round.shipDoorsAnimator.SetBool("Closed", false);
    }
}

public class GiantKiwiAI : NetworkBehaviour
{
    public Item eggProperties;

    /// <summary>The nest lays its eggs, one scrap value each: egg items in the nest.</summary>
    public void SpawnEggsClientRpc(int[] eggScrapValues)
    {
        foreach (int value in eggScrapValues)
        {
            var go = new GameObject("KiwiBabyItem");
            go.AddComponent<NetworkObject>().Spawn();
            go.transform.SetParent(transform, false);
            var egg = go.AddComponent<KiwiBabyItem>();
            egg.itemProperties = eggProperties;
            egg.SetScrapValue(value);
        }
    }
}

namespace DunGen
{
    public class RuntimeDungeon : UnityEngine.MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
    public class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
    }
}
namespace DunGen.Graph
{
    public class DungeonFlow : UnityEngine.ScriptableObject { }
}
