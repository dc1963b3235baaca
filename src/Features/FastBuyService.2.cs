using System;
using System.Collections.Generic;
using SimpleSell.Core;
using UnityEngine;
using Unity.Netcode;

namespace SimpleSell.Features
{
    /// <summary>
    /// Fast buy — bought items land on the ship floor and their delivery queue
    /// entries are removed, so nobody has to unpack a dropship pallet before selling.
    /// A failed spawn leaves its entry on the queue, so the normal delivery still
    /// brings it.
    /// </summary>
    internal static class FastBuyService
    {
        /// <summary>
        /// Set after a fast buy that actually spawned something; read and reset in one step by
        /// TakeConsumedSignal, so each spawn is reported at most once.
        /// </summary>
        private static bool _consumed;
        private static bool _handling;
        private static int _floorSlot;

        // ---- consume signal ----

        internal static void MarkConsumed() { _consumed = true; }
        internal static void ClearConsumedSignal() { _consumed = false; }
        /// <summary>
        /// Read-and-clear: a second call without a new spawn in between returns false.
        /// </summary>
        internal static bool TakeConsumedSignal()
        {
            bool hit = _consumed;
            _consumed = false;
            return hit;
        }

        // ---- authority ----

        internal static bool IsAuthority()
        {
            // Only the server may spawn network objects and rewrite the delivery queue; clients
            // and a missing network manager bail out.
            NetworkManager net = NetworkManager.Singleton;
            return net != null && net.IsServer;
        }

        // ---- the hook ----

        /// <summary>
        /// Runs after the buy ServerRpc. The queue must already hold the freshly
        /// appended entries, so call it AFTER the original method.
        /// </summary>
        internal static void FromServerRpc(Terminal terminal, int[] boughtItems,
            int queueCountBefore)
        {
            // A positive scope depth means this buy is already inside a fast-buy pass, so the RPC
            // hook stays out of it.
            if (FastBuyScope.Depth > 0) return;
            if (!IsAuthority() || terminal == null || boughtItems == null || boughtItems.Length == 0) return;

            // Entries this buy appended: the queue count now minus the count captured before the
            // original method ran.
            int appended = QueueCount(terminal) - queueCountBefore;
            Handle(terminal, boughtItems, appended);
        }

        /// <summary>
        /// Buys made through a terminal node: the node's own buyItemIndex is
        /// appended once per unit, so the bought list is rebuilt from it.
        /// </summary>
        internal static void FromLoadNode(Terminal terminal, TerminalNode node,
            int queueCountBefore, int quantityAtEntry)
        {
            if (!IsAuthority() || terminal == null || node == null) return;
            if (node.isConfirmationNode || node.buyItemIndex < 0) return;

            int appended = QueueCount(terminal) - queueCountBefore;
            if (appended <= 0 || terminal.orderedItemsFromTerminal == null) return;

            // Only claim the tail if it really is this node's own entries.
            var q = terminal.orderedItemsFromTerminal;
            // Any foreign index in the appended tail means another buy shares it, so nothing is
            // claimed.
            for (int i = q.Count - appended; i < q.Count; i++)
                if (q[i] != node.buyItemIndex) return;

            int quantity = quantityAtEntry;
            // If the captured quantity does not divide the appended count evenly, treat every
            // appended entry as one unit; e.g. 6 appended with quantity 4 gives 6.
            if (quantity <= 0 || appended % quantity != 0) quantity = appended;
            var synthesized = new int[quantity];
            for (int i = 0; i < quantity; i++) synthesized[i] = node.buyItemIndex;

            Handle(terminal, synthesized, appended);
        }

        private static void Handle(Terminal terminal, int[] bought, int appended)
        {
            // Re-entry guard: spawning or syncing inside Handle may fire another buy hook, which
            // must not run a nested pass.
            if (_handling) return;
            _handling = true;
            try
            {
                if (!FastBuyLogic.ShouldRedirect(ModConfig.FastBuy != null && ModConfig.FastBuy.Value,
                        TournamentGate.Active, CurrentPlace(), false, bought.Length))
                    return;

                var queue = terminal.orderedItemsFromTerminal;
                if (queue == null) return;
                var toSpawn = FastBuyLogic.SelectToSpawn(queue, appended, bought);
                if (toSpawn.Length == 0) return;

                // Only indices whose spawn succeeded are collected, so removal below takes just
                // those.
                var spawned = new List<int>(toSpawn.Length);
                foreach (int itemIndex in toSpawn)
                    if (TrySpawnOnShip(terminal, itemIndex)) spawned.Add(itemIndex);

                // Remove only what landed — a failed spawn keeps its queue entry,
                // exactly as vanilla left it (never destroy the player's purchase).
                var after = FastBuyLogic.ApplyRemoval(queue, appended, bought, spawned);
                // The list is rewritten in place only when the new contents differ, by length or
                // by any element.
                bool changed = after.Count != queue.Count;
                if (!changed)
                    for (int i = 0; i < after.Count; i++)
                        if (after[i] != queue[i]) { changed = true; break; }
                if (changed)
                {
                    // Cleared and refilled rather than replaced, so every holder of this list
                    // reference sees the new contents.
                    queue.Clear();
                    queue.AddRange(after);
                }

                if (spawned.Count > 0)
                {
                    // The in-flight count is lowered by the number spawned so the dropship does
                    // not expect items that are already on the ship.
                    int inFlight = terminal.numberOfItemsInDropship;
                    terminal.numberOfItemsInDropship = FastBuyLogic.AdjustInFlightCount(
                        inFlight, spawned.Count);
                    // Clients learn the new in-flight count only through this sync.
                    SyncCount(terminal);
                    MarkConsumed();
                    Plugin.Logger.LogInfo($"[FastBuy] replicated {spawned.Count} item(s) onto the ship " +
                        $"(catalogue {Format(spawned)}). Dropship queue {queue.Count}, in-flight count {terminal.numberOfItemsInDropship}.");
                }
                else if (changed)
                {
                    Plugin.Logger.LogInfo("[FastBuy] removed a duplicate queue copy; nothing new was spawned.");
                }

                // Each failed spawn leaves its queue entry, so the normal delivery still carries
                // it.
                if (spawned.Count < toSpawn.Length)
                    Plugin.Logger.LogWarning($"[FastBuy] {toSpawn.Length - spawned.Count} item(s) stayed on the delivery queue (spawn failed).");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[FastBuy] {ex}"); }
            finally { _handling = false; }
        }

        // ---- helpers ----

        private static FastBuyLogic.Place CurrentPlace()
        {
            var sor = StartOfRound.Instance;
            bool ship = sor != null && sor.inShipPhase;
            return FastBuyLogic.ClassifyPlace(ship, BuyService.AtCompany());
        }

        private static int QueueCount(Terminal terminal) =>
            terminal?.orderedItemsFromTerminal?.Count ?? 0;

        /// <summary>The network-spawned ship object the new item is parented under.
        /// Prefer the hull. Null means no such anchor, so the caller skips rather
        /// than invent a parent.</summary>
        private static Transform FindShipNetworkParent(StartOfRound sor)
        {
            // The hull's own NetworkObject comes first, then one on a parent, then the ship
            // animator object.
            var elevator = sor.elevatorTransform;
            if (elevator != null)
            {
                var net = elevator.GetComponent<NetworkObject>();
                if (net == null) net = elevator.GetComponentInParent<NetworkObject>();
                if (IsReplicatedAnchor(net)) return net.transform;
            }
            if (IsReplicatedAnchor(sor.shipAnimatorObject))
                return sor.shipAnimatorObject.transform;
            return null;
        }

        /// <summary>
        /// An anchor counts only if it is spawned and its id passes the same replication check used
        /// for items.
        /// </summary>
        private static bool IsReplicatedAnchor(NetworkObject net) =>
            net != null && net.IsSpawned &&
            FastBuyLogic.CountsAsReplicated(net.NetworkObjectId, true);

        /// <summary>Pushes the adjusted in-flight count to clients through the
        /// terminal's own credits sync.</summary>
        private static void SyncCount(Terminal terminal)
        {
            try
            {
                // Credits are sent back unchanged; the call is used only to carry the dropship
                // count.
                terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[FastBuy.Sync] {ex}"); }
        }

        /// <summary>One copy of the bought item onto the hull's FLOOR, parented
        /// under the ship's network anchor so it replicates and leaves with the
        /// ship.</summary>
        private static bool TrySpawnOnShip(Terminal terminal, int itemIndex)
        {
            GameObject go = null;
            try
            {
                if (itemIndex < 0 || terminal.buyableItemsList == null ||
                    itemIndex >= terminal.buyableItemsList.Length) return false;
                Item item = terminal.buyableItemsList[itemIndex];
                if (item == null || item.spawnPrefab == null) return false;

                var sor = StartOfRound.Instance;
                if (sor?.elevatorTransform == null || sor.playerSpawnPositions == null ||
                    sor.playerSpawnPositions.Length == 0) return false;

                // Floor slots cycle through a 5x5 grid 0.45 apart around the first player spawn;
                // e.g. slot 7 gives offset (0, 0.2, -0.45). After 25 slots the grid repeats.
                int slot = _floorSlot++;
                Vector3 offset = new Vector3((slot % 5 - 2) * 0.45f, 0.2f, (slot / 5 % 5 - 2) * 0.45f);
                Vector3 world = ItemPlacer.SnapToFloor(sor.playerSpawnPositions[0].position + offset);

                go = UnityEngine.Object.Instantiate(item.spawnPrefab, world, Quaternion.identity);
                var gab = go.GetComponent<GrabbableObject>();
                var net = go.GetComponent<NetworkObject>();
                // An object missing either component cannot be a replicated grabbable, so it is
                // destroyed before it is ever spawned.
                if (gab == null || net == null) { UnityEngine.Object.Destroy(go); go = null; return false; }

                // Zero fall time and no holder, so the item starts at rest on the floor instead of
                // falling.
                gab.fallTime = 0f;
                gab.isHeld = false;
                gab.heldByPlayerOnServer = false;
                gab.floorYRot = -1;

                Transform parent = FindShipNetworkParent(sor);
                if (parent == null)
                {
                    Plugin.Logger.LogWarning($"[FastBuy] item {itemIndex} has no spawned ship " +
                        "NetworkObject; left on the dropship.");
                    UnityEngine.Object.Destroy(go);
                    go = null;
                    return false;
                }
                // The world position is kept, so the snapped floor spot survives the reparent.
                go.transform.SetParent(parent, worldPositionStays: true);

                // Both fall positions equal the final local pose before Spawn, so
                // clients start the item where the server placed it.
                gab.targetFloorPosition = gab.transform.localPosition;
                gab.startFallingPosition = gab.transform.localPosition;
                net.Spawn(destroyWithScene: false);

                // Never infer replication success from transform parent survival alone.
                bool placed = go.transform.parent != null;
                // A network id of 0 stands for "not spawned", so the replication check fails for
                // an object that never spawned.
                if (!FastBuyLogic.CountsAsReplicated(net.IsSpawned ? net.NetworkObjectId : 0UL, placed))
                {
                    Plugin.Logger.LogWarning($"[FastBuy] item {itemIndex} did not replicate " +
                        $"(spawned {net.IsSpawned}, id {net.NetworkObjectId}, parent {placed}); left on the dropship.");
                    // A spawned object is despawned across the network; an unspawned one is
                    // destroyed locally.
                    if (net.IsSpawned) net.Despawn(true);
                    else UnityEngine.Object.Destroy(go);
                    go = null;
                    return false;
                }
                // From here on the object is live on the network; clearing the reference keeps the
                // catch block from destroying it.
                go = null; // post-Spawn failures must not destroy the bought item.

                // Marking it inside the ship room keeps it counted as ship scrap.
                gab.isInElevator = true;
                gab.isInShipRoom = true;
                gab.EnablePhysics(true);
                gab.EnableItemMeshes(true);

                Plugin.Logger.LogInfo($"[FastBuy] item {itemIndex} network id {net.NetworkObjectId} " +
                    $"parented to {parent.name}.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[FastBuy.Spawn] item {itemIndex}: {ex}");
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }
        }

        /// <summary>Comma-joined catalogue indices; empty when there are none.</summary>
        private static string Format(List<int> ids)
        {
            if (ids == null || ids.Count == 0) return "";
            return string.Join(",", ids);
        }
    }
}
