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
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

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
}
