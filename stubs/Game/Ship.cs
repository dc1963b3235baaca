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
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved) { }
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored) { }
}

public class UnlockableItem
{
    public string unlockableName = "";
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
    public bool alwaysInStock;
    public bool inStorage;
    public TerminalNode shopSelectionNode;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class BeltBagItem : GrabbableObject { }
