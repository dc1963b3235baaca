// Stand-in for the game's items (GrabbableObject and its kinds, Item properties, batteries):
// plain fields; the item's place is its transform's parent and local position.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId;
    public bool isScrap;
    public int creditsWorth;
    public bool requiresBattery;
    public bool twoHanded;
    public GameObject spawnPrefab;
}

public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;
    public bool isInElevator;
    public bool isInShipRoom;
    public Transform parentObject;
    public Vector3 originalScale = Vector3.one;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public int floorYRot = -1;
    public Battery insertedBattery;

    /// <summary>
    /// Both bodies are empty in this stub, while the game's versions turn the item's colliders and
    /// renderers on or off.
    /// </summary>
    public void EnablePhysics(bool enable) { }
    public void EnableItemMeshes(bool enable) { }
    public virtual void OnPlaceObject() { }
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}

public class RagdollGrabbableObject : GrabbableObject { }
public class ShotgunItem : GrabbableObject { public int shellsLoaded; }
public class SprayPaintItem : GrabbableObject { public float sprayCanTank = 1f; }
public class TetraChemicalItem : GrabbableObject { public float fuel = 1f; }
public class KiwiBabyItem : GrabbableObject { }

/// <summary>A moving floor (the cruiser's bed) whose items ride with it.</summary>
public class PlayerPhysicsRegion : MonoBehaviour
{
    public bool allowDroppingItems = true;
    public Transform physicsTransform;
}
