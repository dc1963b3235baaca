using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Core {
    /// <summary>
    /// Places items onto the ship or into the cruiser locally, then repeats the move through the
    /// player's client RPCs so that other players see it.
    /// </summary>
    internal static class ItemPlacer {

        /// <summary>
        /// Caps how many items are moved before yielding a frame, so returning a large pile does
        /// not stall a single frame.
        /// </summary>
        private const int PlacementsPerFrame = 15;
        /// <summary>
        /// Slot index the HUD treats as its single item-only slot, separate from the regular slot
        /// icons.
        /// </summary>
        private const int ItemOnlySlot = 50;

        internal static void PlaceOnShipSynced(GrabbableObject obj, Vector3 worldPos) {
            if (obj == null) {
                return;
            }
            Transform ship = StartOfRound.Instance?.elevatorTransform;
            if (ship == null) {
                return;
            }
            // Converted to ship-local space because the object is parented to the ship and the RPC
            // takes a position relative to it.
            Vector3 targetLocal = ship.InverseTransformPoint(worldPos);

            // Clearing parentObject comes before re-parenting, so the object does not keep
            // following something it was attached to.
            obj.parentObject = null;
            obj.transform.SetParent(ship, true);
            obj.isInShipRoom = true;
            obj.isInElevator = true;
            obj.heldByPlayerOnServer = false;
            // A floor rotation of -1 leaves the object's current rotation as it is instead of
            // forcing a new one.
            obj.floorYRot = -1;
            obj.targetFloorPosition = targetLocal;
            obj.transform.localPosition = targetLocal;

            BroadcastShipPlacement(obj, targetLocal);
            // The object is dropped from placement tracking once it has been moved.
            PlacementTracker.Forget(obj);
        }

        private static void BroadcastShipPlacement(GrabbableObject obj, Vector3 targetLocal) {
            try {
                PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer == null) {
                    return;
                }
                NetworkObject netObject = obj.GetComponent<NetworkObject>();
                if (netObject == null) {
                    Plugin.Logger.LogWarning(
                        $"[ItemPlacer] {obj.name} has no NetworkObject; clients won't see it move.");
                    return;
                }
                // Sent through the local player's throw RPC with the ship as parent, so every
                // client re-parents the object and sets it at targetLocal.
                localPlayer.ThrowObjectClientRpc(true, true, targetLocal, netObject, -1);
            } catch (Exception ex) {
                Plugin.Logger.LogError($"[ItemPlacer.BroadcastShip] {ex}");
            }
        }

        /// <summary>
        /// Counts the cruiser as available when it is magneted to the ship, or when it is within
        /// the configured range of the ship.
        /// </summary>
        internal static bool IsCruiserDockedOrNearby(VehicleController vehicle) {
            if (vehicle == null) {
                return false;
            }
            if (vehicle.magnetedToShip) {
                return true;
            }
            Transform ship = StartOfRound.Instance?.elevatorTransform;
            if (ship == null) {
                return false;
            }
            return Vector3.Distance(vehicle.transform.position, ship.position)
                <= ModConfig.CruiserTransferRange.Value;
        }

        /// <summary>
        /// Prefers the vehicle's physics region, when that region allows dropped items, so items
        /// ride with the bed. Otherwise falls back to the vehicle root.
        /// </summary>
        internal static Transform GetCruiserItemParent(VehicleController vehicle) {
            if (vehicle == null) {
                return null;
            }
            PlayerPhysicsRegion region = vehicle.GetComponentInChildren<PlayerPhysicsRegion>();
            if (region != null && region.allowDroppingItems && region.physicsTransform != null) {
                return region.physicsTransform;
            }
            return vehicle.transform;
        }

        internal static void PlaceInCruiserSynced(GrabbableObject obj, VehicleController vehicle,
                                                 Vector3 physicsLocalPos) {
            if (obj == null || vehicle == null) {
                return;
            }
            Transform parent = GetCruiserItemParent(vehicle);

            obj.parentObject = null;
            obj.transform.SetParent(parent, true);
            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            // The in-ship flags follow the local player's position, since the cruiser may be
            // parked inside or outside the ship room.
            obj.isInShipRoom = localPlayer != null && localPlayer.isInHangarShipRoom;
            obj.isInElevator = localPlayer != null && localPlayer.isInElevator;
            obj.heldByPlayerOnServer = false;
            obj.EnablePhysics(true);
            obj.EnableItemMeshes(true);
            obj.isHeld = false;
            obj.isPocketed = false;
            // startFallingPosition is captured before localPosition is overwritten, and fallTime
            // is zeroed, so the item starts its fall from where it was.
            obj.startFallingPosition = obj.transform.localPosition;
            obj.transform.localScale = obj.originalScale;
            obj.transform.localPosition = physicsLocalPos;
            obj.targetFloorPosition = physicsLocalPos;
            obj.fallTime = 0f;
            obj.OnPlaceObject();

            BroadcastCruiserPlacement(obj, vehicle, physicsLocalPos);
            PlacementTracker.Forget(obj);
        }

        private static void BroadcastCruiserPlacement(GrabbableObject obj,
                                                     VehicleController vehicle,
                                                     Vector3 localPos) {
            try {
                PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer == null) {
                    return;
                }
                NetworkObject itemNo = obj.GetComponent<NetworkObject>();
                NetworkObject vehNo = vehicle.GetComponent<NetworkObject>();
                if (itemNo == null || vehNo == null) {
                    Plugin.Logger.LogWarning(
                        $"[ItemPlacer] missing NetworkObject (item={itemNo != null} " +
                        $"vehicle={vehNo != null}); clients won't see the move.");
                    return;
                }
                // The place RPC can switch off the local player's current slot icon as a side
                // effect. Its state is recorded here and restored afterwards, so the held-item HUD
                // does not change.
                HUDManager hud = HUDManager.Instance;
                int slot = localPlayer.currentItemSlot;
                UnityEngine.UI.Image icon = null;
                if (hud != null) {
                    if (slot == ItemOnlySlot) {
                        icon = hud.itemOnlySlotIcon;
                    } else if (hud.itemSlotIcons != null
                        && slot >= 0 && slot < hud.itemSlotIcons.Length) {
                        icon = hud.itemSlotIcons[slot];
                    }
                }
                bool originalIconEnabled = icon != null && icon.enabled;
                localPlayer.PlaceObjectClientRpc(vehNo, localPos, false, itemNo);
                if (icon != null && icon.enabled != originalIconEnabled) {
                    icon.enabled = originalIconEnabled;
                }
            } catch (Exception ex) {
                Plugin.Logger.LogError($"[ItemPlacer.BroadcastCruiser] {ex}");
            }
        }

        internal static void PlaceBatchOnShip(List<(GrabbableObject obj, Vector3 worldPos)> batch) {
            if (batch == null || batch.Count == 0) {
                return;
            }
            CoroutineRunner.Instance.StartCoroutine(PlaceBatchRoutine(batch));
        }

        /// <summary>
        /// Each item is wrapped in its own try, so one failure does not stop the rest of the batch.
        /// Items already held by someone are skipped.
        /// </summary>
        private static IEnumerator PlaceBatchRoutine(List<(GrabbableObject obj, Vector3 worldPos)> batch) {
            int count = 0;
            foreach ((GrabbableObject obj, Vector3 worldPos) in batch) {
                try {
                    if (obj != null && !obj.isHeld) {
                        PlaceOnShipSynced(obj, worldPos);
                    }
                } catch (Exception ex) {
                    Plugin.Logger.LogError($"[ItemPlacer.PlaceBatch] {ex}");
                }
                if (++count % PlacementsPerFrame == 0) {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Returns the number of items queued, not the number placed. Placement runs later in
        /// frames and may still skip items. Null and unspawned network objects are left out.
        /// </summary>
        internal static int ReturnToShip(List<GrabbableObject> items) {
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.elevatorTransform == null
                || sor.playerSpawnPositions == null
                || sor.playerSpawnPositions.Length == 0) {
                return 0;
            }
            Vector3 spawn = sor.playerSpawnPositions[0].position;
            var batch = new List<(GrabbableObject, Vector3)>();
            for (int i = 0; i < items.Count; i++) {
                GrabbableObject obj = items[i];
                if (obj == null || obj.NetworkObject == null || !obj.NetworkObject.IsSpawned) {
                    continue;
                }
                // Spreads items over a 5 x 5 grid, 0.35 apart, centred on the first spawn point.
                // For example i = 7 gives an offset of (0, 0.1, -0.35). Index 25 onward wraps back
                // onto the grid.
                Vector3 gridOffset = new Vector3((i % 5 - 2) * 0.35f, 0.1f, (i / 5 % 5 - 2) * 0.35f);
                batch.Add((obj, SnapToFloor(spawn + gridOffset)));
            }
            PlaceBatchOnShip(batch);
            return batch.Count;
        }

        /// <summary>
        /// Casts down from 2 above the point over 6 units, so it can find floor up to 4 below. The
        /// result sits 0.05 above the hit. With no hit, the input is returned unchanged.
        /// </summary>
        internal static Vector3 SnapToFloor(Vector3 pos) {
            Vector3 start = pos + Vector3.up * 2f;
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : ~0;
            if (Physics.Raycast(start, Vector3.down, out RaycastHit hit, 6f, mask,
                QueryTriggerInteraction.Ignore)) {
                return new Vector3(pos.x, hit.point.y + 0.05f, pos.z);
            }
            return pos;
        }
    }
}
