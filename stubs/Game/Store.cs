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
    public int buyRerouteToMoon = -1;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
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

    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        orderedItemsFromTerminal.AddRange(boughtItems);
        numberOfItemsInDropship += boughtItems.Length;
    }
    public void LoadNewNodeIfAffordable(TerminalNode node) { }
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip; }

    // A client's purchases reach the host through these RPCs; the RPC firewall reads the rest.
    public Component terminalUIScreen;
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
    public bool hasWarrantyTicket;
    public void BuyVehicleServerRpc(int vehicleID, int newGroupCredits, bool useWarranty) { }
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip) { }

    /// <summary>A client's order: vanilla takes its new credits as sent and queues the items.</summary>
    private static void __rpc_handler_908870131(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int[] boughtItems);
        reader.ReadValueSafe(out int newGroupCredits);
        reader.ReadValueSafe(out int numItemsInShip);
        var term = (Terminal)target;
        term.BuyItemsServerRpc(boughtItems, newGroupCredits, numItemsInShip);
    }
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
