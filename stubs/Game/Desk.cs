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

    public void AddObjectToDeskServerRpc(NetworkObjectReference grabbableObjectNetObject) { }
    public void SellItemsOnServer() { }
    public void SellAndDisplayItemProfits(int profit, int newGroupCredits) { }

    /// <summary>A client puts an item on the counter.</summary>
    private static void __rpc_handler_1395070072(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference grabbableObjectNetObject);
        ((DepositItemsDesk)target).AddObjectToDeskServerRpc(grabbableObjectNetObject);
    }
}
