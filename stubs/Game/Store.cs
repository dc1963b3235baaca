// Stand-in for the game's store (Terminal, its nodes and keywords, the item dropship): the
// purchase charges and queues the order, the dropship lands and opens when the
// host says so.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNode : ScriptableObject
{
    public int buyItemIndex = -1;
    public int buyVehicleIndex = -1;
    public int itemCost;
    public bool isConfirmationNode;
    public CompatibleNoun[] terminalOptions;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class BuyableVehicle
{
    public string vehicleDisplayName = "";
    public int creditsWorth;
    public GameObject vehiclePrefab;
    public GameObject secondaryPrefab;
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public int[] itemSalesPercentages = new int[0];
    public int groupCredits;
    public int playerDefinedAmount = 1;
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int orderedVehicleFromTerminal = -1;
    public int numberOfItemsInDropship;
    public bool vehicleInDropship;
    public bool useCreditsCooldown;

    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip) { }
    public void LoadNewNodeIfAffordable(TerminalNode node) { }
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip; }
}

public class ItemDropship : NetworkBehaviour
{
    public bool deliveringOrder;
    public bool deliveringVehicle;
    public bool shipLanded;
    public bool shipDoorsOpened;
    public float shipTimer;
    public int timesPlayedWithoutTurningOff;
    public List<int> itemsToDeliver = new List<int>();

    public void OpenShipDoorsOnServer() { }
    public void ShipLeaveClientRpc() { }
}
