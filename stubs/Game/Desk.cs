// Stand-in for the game's Company desk (DepositItemsDesk): items put on its counter are sold for
// scrapValue × StartOfRound.companyBuyingRate into the group credits and the quota.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public class DepositItemsDesk : NetworkBehaviour
{
    public Collider triggerCollider;
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
    public List<NetworkObject> itemsOnCounterNetworkObjects = new List<NetworkObject>();
    public int itemsOnCounterAmount;

    /// <summary>A remote client's AddObjectToDeskServerRpc reaching the host.</summary>
    private static void __rpc_handler_1395070072(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference grabbableObjectNetObject);
        ((DepositItemsDesk)target).AddObjectToDeskServerRpc(grabbableObjectNetObject);
    }

    /// <summary>The item is put on the counter: it lies on the desk and joins the counter lists.</summary>
    public void AddObjectToDeskServerRpc(NetworkObjectReference grabbableObjectNetObject)
    {
        if (!grabbableObjectNetObject.TryGet(out var netObj)) return;
        var obj = netObj.GetComponent<GrabbableObject>();
        if (obj == null || itemsOnCounter.Contains(obj)) return;
        obj.transform.SetParent(transform, false);
        obj.transform.localPosition = Vector3.zero;
        obj.isInShipRoom = obj.isInElevator = false;
        itemsOnCounter.Add(obj);
        itemsOnCounterNetworkObjects.Add(netObj);
        itemsOnCounterAmount = itemsOnCounter.Count;
    }

    /// <summary>The Company buys what is on the counter at today's rate.</summary>
    public void SellItemsOnServer()
    {
        if (itemsOnCounter.Count == 0) return;
        int profit = (int)(itemsOnCounter.Sum(o => o.scrapValue) * StartOfRound.Instance.companyBuyingRate);
        var terminal = FindObjectOfType<Terminal>();
        terminal.groupCredits += profit;
        TimeOfDay.Instance.quotaFulfilled += profit;
        SellAndDisplayItemProfits(profit, terminal.groupCredits);
    }

    /// <summary>Everyone sees the credits earned; the sold items are gone.</summary>
    public void SellAndDisplayItemProfits(int profit, int newGroupCredits)
    {
        HUDManager.Instance?.DisplayCreditsEarning(profit, itemsOnCounter.ToArray(), newGroupCredits);
        foreach (var netObj in itemsOnCounterNetworkObjects) if (netObj != null) netObj.Despawn();
        itemsOnCounter.Clear();
        itemsOnCounterNetworkObjects.Clear();
        itemsOnCounterAmount = 0;
    }
}
