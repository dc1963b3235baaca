// Stand-in for the game's ship pieces the RPC firewall watches: the start lever, the build mode
// (furniture moved or stored), unlockables, and the belt bag item kind.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class StartMatchLever : NetworkBehaviour
{
    public Component triggerScript;
    public Component leverAnimatorObject;

    public void PlayLeverPullEffectsServerRpc(bool leverPulled) { }

    /// <summary>The lever goes back up on every client: the start did not happen.</summary>
    public void CancelStartGameClientRpc() => Console.WriteLine("[lever] start cancelled: the lever is back up");

    private static void __rpc_handler_4146448675(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out bool leverPulled);
        ((StartMatchLever)target).PlayLeverPullEffectsServerRpc(leverPulled);
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    /// <summary>A piece of furniture is moved: it stands at the new position.</summary>
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        if (!objectRef.TryGet(out var obj)) return;
        obj.transform.position = newPosition;
        Console.WriteLine($"[build] {obj.name} placed at {newPosition}");
    }

    /// <summary>A piece of furniture goes into storage: it leaves the ship, its unlockable is stored.</summary>
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        if (!objectRef.TryGet(out var obj)) return;
        var u = StartOfRound.Instance.unlockablesList.unlockables.Find(x => x.shipObject == obj.gameObject);
        if (u == null) return;
        u.inStorage = true;
        obj.gameObject.SetActive(false);
        Console.WriteLine($"[build] {u.unlockableName} stored");
    }

    private static void __rpc_handler_2029438458(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out Vector3 newPosition);
        reader.ReadValueSafe(out Vector3 newRotation);
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoMoved);
        ((ShipBuildModeManager)target).PlaceShipObjectServerRpc(newPosition, newRotation, objectRef, playerWhoMoved);
    }

    private static void __rpc_handler_2210854268(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference objectRef);
        reader.ReadValueSafe(out int playerWhoStored);
        ((ShipBuildModeManager)target).StoreObjectServerRpc(objectRef, playerWhoStored);
    }
}

public class UnlockableItem
{
    public string unlockableName = "";
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
    public bool alwaysInStock;
    public bool inStorage;
    public TerminalNode shopSelectionNode;
    public GameObject shipObject; // its furniture in the ship, if it has one
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class BeltBagItem : GrabbableObject { }
