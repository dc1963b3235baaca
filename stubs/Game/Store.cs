// Stand-in for the game's store (Terminal, its nodes and keywords, the item dropship): the
// purchase charges and queues the order; while the ship is landed the dropship's timer counts up
// with an order waiting and it lands at 40 s (or at once when the host says so); it opens when the
// host says so (the items and a bought cruiser come out) and leaves 30 s later or when told to.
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

    /// <summary>An order reaches the server: the items are queued for the dropship, credits and count set.</summary>
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        orderedItemsFromTerminal.AddRange(boughtItems);
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    /// <summary>
    /// The terminal buys a node's item: itemCost after the sale percentage, × playerDefinedAmount,
    /// if the credits cover it and the dropship (12 items) has room; the order goes to the server.
    /// A vehicle (sale index after the items) is charged once and waits in the dropship.
    /// </summary>
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        int sale = node.buyVehicleIndex >= 0 ? buyableItemsList.Length + node.buyVehicleIndex : node.buyItemIndex;
        int percent = sale >= 0 && sale < itemSalesPercentages.Length ? itemSalesPercentages[sale] : 100;
        int cost = (int)(node.itemCost * (percent / 100f)) * (node.buyVehicleIndex >= 0 ? 1 : playerDefinedAmount);
        if (sale < 0 || cost > groupCredits) return;
        if (node.buyVehicleIndex >= 0)
        {
            if (vehicleInDropship) return;
            groupCredits -= cost;
            orderedVehicleFromTerminal = node.buyVehicleIndex;
            vehicleInDropship = true;
            return;
        }
        if (numberOfItemsInDropship + playerDefinedAmount > 12) return;
        BuyItemsServerRpc(Enumerable.Repeat(node.buyItemIndex, playerDefinedAmount).ToArray(), groupCredits - cost,
            numberOfItemsInDropship + playerDefinedAmount);
    }
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip) { groupCredits = newGroupCredits; numberOfItemsInDropship = numItemsInShip; }

    // A client's purchases reach the host through these RPCs; the RPC firewall reads the rest.
    public Component terminalUIScreen;
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
    public bool hasWarrantyTicket;

    /// <summary>A vehicle is bought: vanilla takes the credits as sent; it waits in the dropship.</summary>
    public void BuyVehicleServerRpc(int vehicleID, int newGroupCredits, bool useWarranty)
    {
        groupCredits = newGroupCredits;
        orderedVehicleFromTerminal = vehicleID;
        vehicleInDropship = true;
        Console.WriteLine($"[terminal] {buyableVehicles[vehicleID].vehicleDisplayName} bought: {groupCredits} credits left");
    }

    /// <summary>A client's credits reach everyone as sent.</summary>
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        SyncGroupCreditsClientRpc(newGroupCredits, numItemsInShip);
        Console.WriteLine($"[terminal] credits set to {groupCredits}");
    }

    /// <summary>A client's order: vanilla takes its new credits as sent and queues the items.</summary>
    private static void __rpc_handler_908870131(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int[] boughtItems);
        reader.ReadValueSafe(out int newGroupCredits);
        reader.ReadValueSafe(out int numItemsInShip);
        var term = (Terminal)target;
        term.BuyItemsServerRpc(boughtItems, newGroupCredits, numItemsInShip);
    }

    private static void __rpc_handler_1324977472(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int vehicleID);
        reader.ReadValueSafe(out int newGroupCredits);
        reader.ReadValueSafe(out bool useWarranty);
        ((Terminal)target).BuyVehicleServerRpc(vehicleID, newGroupCredits, useWarranty);
    }

    private static void __rpc_handler_4280110296(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int newGroupCredits);
        reader.ReadValueSafe(out int numItemsInShip);
        ((Terminal)target).SyncGroupCreditsServerRpc(newGroupCredits, numItemsInShip);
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
    private float _openFor;

    /// <summary>Each frame while the ship is landed: with an order waiting (items or the cruiser) the timer
    /// counts up and the dropship lands at 40 s; landed and open, it leaves after 30 s.</summary>
    private void Update()
    {
        if (shipLanded) { if (shipDoorsOpened && (_openFor += Time.deltaTime) >= 30f) ShipLeaveClientRpc(); return; }
        Terminal terminal = FindObjectOfType<Terminal>();
        if (StartOfRound.Instance.shipHasLanded && terminal != null && (terminal.orderedItemsFromTerminal.Count > 0 || terminal.vehicleInDropship)
            && (shipTimer += Time.deltaTime) >= 40f) LandWithOrder(terminal);
    }

    /// <summary>The dropship lands with the terminal's queued order and a bought cruiser; its timer starts again.</summary>
    public void LandWithOrder(Terminal terminal)
    {
        itemsToDeliver = terminal.orderedItemsFromTerminal.ToList();
        terminal.orderedItemsFromTerminal.Clear();
        terminal.numberOfItemsInDropship = 0;
        deliveringOrder = itemsToDeliver.Count > 0;
        deliveringVehicle = terminal.vehicleInDropship;
        shipLanded = true;
        shipDoorsOpened = false;
        shipTimer = _openFor = 0f;
        Console.WriteLine($"[dropship] landed with {itemsToDeliver.Count} item(s){(deliveringVehicle ? " and the cruiser" : "")}");
    }

    /// <summary>Someone opens the landed dropship: its items come out beside it, the cruiser where it stands.</summary>
    public void OpenShipDoorsOnServer()
    {
        if (!shipLanded || shipDoorsOpened) return;
        Terminal terminal = FindObjectOfType<Terminal>();
        for (int i = 0; i < itemsToDeliver.Count; i++)
        {
            GameObject item = Instantiate(terminal.buyableItemsList[itemsToDeliver[i]].spawnPrefab,
                transform.position + new Vector3(i * 0.5f, 0f, 0f), Quaternion.identity);
            item.GetComponent<NetworkObject>().Spawn();
        }
        if (deliveringVehicle)
        {
            Instantiate(terminal.buyableVehicles[terminal.orderedVehicleFromTerminal].vehiclePrefab, transform.position, Quaternion.identity).GetComponent<NetworkObject>().Spawn();
            terminal.orderedVehicleFromTerminal = -1;
            terminal.vehicleInDropship = false;
        }
        Console.WriteLine($"[dropship] doors open: {itemsToDeliver.Count} item(s){(deliveringVehicle ? " and the cruiser" : "")} delivered");
        itemsToDeliver.Clear();
        shipDoorsOpened = true;
    }

    /// <summary>The dropship flies off.</summary>
    public void ShipLeaveClientRpc()
    {
        deliveringOrder = deliveringVehicle = false;
        shipLanded = false;
        shipDoorsOpened = false;
        Console.WriteLine("[dropship] leaves");
    }
}
