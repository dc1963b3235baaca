using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleSell.Core;
using Unity.Netcode;

namespace SimpleSell.Features;

/// <summary>
/// Fast Buy: on the server, items bought at the terminal are spawned straight onto the ship floor instead of
/// waiting for the dropship, and their copies are taken off the dropship queue. A cruiser bought in orbit is
/// spawned on the magnet with the magnet switched on.
///
/// Two paths run through here:
///   1. Terminal.BuyItems on the server: FromServerRpc, with the queue growth measured around the call.
///   2. LoadNewNode on a buy node: FromLoadNode, built from the node's item index and quantity.
/// </summary>
internal static class FastBuyService
{
    /// <summary>
    /// Set when Fast Buy spawned items; read and cleared once through <see cref="TakeConsumedSignal"/>.
    /// </summary>
    private static bool _consumed;
    /// <summary>
    /// Re-entry guard for HandleItems. A nested call made while a batch is being handled returns at
    /// once, so its items stay on the dropship queue.
    /// </summary>
    private static bool _handling;
    /// <summary>
    /// Re-entry guard for TryRedirectOrbitVehicle, so one purchase never spawns two cruisers.
    /// </summary>
    private static bool _vehicleHandling;
    /// <summary>
    /// Grows by one for each item placed on the floor and is never reset here. The 5x5 floor grid
    /// in TrySpawnOnShip repeats every 25 items.
    /// </summary>
    private static int _floorSlot;

    internal static void MarkConsumed() => _consumed = true;

    internal static void ClearConsumedSignal() => _consumed = false;

    /// <summary>
    /// Read-and-clear, so each Fast Buy batch is reported to only one caller.
    /// </summary>
    internal static bool TakeConsumedSignal()
    {
        bool consumed = _consumed;
        _consumed = false;
        return consumed;
    }

    /// <summary>
    /// False when there is no NetworkManager. A host counts as the server.
    /// </summary>
    internal static bool IsAuthority()
    {
        NetworkManager net = NetworkManager.Singleton;
        return net != null && net.IsServer;
    }

    /// <summary>
    /// Server side: BuyItems ran on the server. appended = queue growth measured around the original BuyItems
    /// call. Queue entries appended by an earlier pending call count toward the increase but cannot be told
    /// apart from these.
    /// </summary>
    internal static void FromServerRpc(Terminal terminal, int[] boughtItems, int queueCountBefore)
    {
        if (FastBuyScope.Depth > 0 || !IsAuthority() || terminal == null || boughtItems == null || boughtItems.Length == 0)
        {
            return;
        }

        // Queue growth across the original call. For example, a queue of 3 before and 5 after
        // gives 2. It can be zero or negative if the queue shrank.
        int appended = QueueCount(terminal) - queueCountBefore;
        HandleItems(terminal, boughtItems, appended);
    }

    /// <summary>
    /// Server side: LoadNewNode on a buy node queued the item directly. quantityAtEntry is used as the item
    /// count when it divides the queue growth evenly; otherwise the whole growth is taken.
    /// </summary>
    internal static void FromLoadNode(Terminal terminal, TerminalNode node, int queueCountBefore, int quantityAtEntry)
    {
        if (!IsAuthority() || terminal == null || node == null || node.isConfirmationNode || node.buyItemIndex < 0)
        {
            return;
        }

        int appended = QueueCount(terminal) - queueCountBefore;
        if (appended <= 0 || terminal.orderedItemsFromTerminal == null)
        {
            return;
        }

        // Every appended entry is this item index, or it is not ours — never guess.
        List<int> queue = terminal.orderedItemsFromTerminal;
        // Only the last `appended` entries are checked. One foreign entry among them abandons the
        // whole redirect.
        for (int i = queue.Count - appended; i < queue.Count; i++)
        {
            if (queue[i] != node.buyItemIndex) return;
        }

        // A quantity that divides the growth is kept. For example, quantity 3 with growth 6 spawns
        // 3, while quantity 4 with growth 6 falls back to 6. A zero or negative quantity always
        // falls back to the growth.
        int count = quantityAtEntry;
        if (count <= 0 || appended % count != 0)
        {
            count = appended;
        }

        int[] ids = new int[count];
        for (int i = 0; i < count; i++) ids[i] = node.buyItemIndex;
        HandleItems(terminal, ids, appended);
    }

    /// <summary>
    /// Server side: a vehicle bought through a terminal node. Only a vehicle that is pending on the dropship
    /// is redirected; if the redirect does not apply, the dropship arrival stays authoritative.
    /// </summary>
    internal static void FromVehicleLoad(Terminal terminal, TerminalNode node)
    {
        if (!IsAuthority() || terminal == null || node == null || node.isConfirmationNode || node.buyVehicleIndex < 0)
        {
            return;
        }

        // Redirect only the vehicle that is actually pending. Otherwise the dropship delivers as
        // usual.
        if (!terminal.vehicleInDropship || terminal.orderedVehicleFromTerminal != node.buyVehicleIndex)
        {
            return;
        }

        TryRedirectOrbitVehicle(terminal, node.buyVehicleIndex);
    }

    /// <summary>
    /// Server side: the same redirect, reached from the vehicle purchase RPC.
    /// </summary>
    internal static void FromVehicleServerRpc(Terminal terminal, int vehicleId)
    {
        if (!IsAuthority() || terminal == null || vehicleId < 0)
        {
            return;
        }

        if (!terminal.vehicleInDropship || terminal.orderedVehicleFromTerminal != vehicleId)
        {
            return;
        }

        TryRedirectOrbitVehicle(terminal, vehicleId);
    }

    /// <summary>
    /// After the cruiser's motor starts: if it sits on the magnet in orbit, attach it and clear any stale
    /// dropship flags, or a later buy will think a vehicle is pending.
    /// </summary>
    internal static void OnVehicleStarted(VehicleController truck)
    {
        try
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || truck == null || !sor.inShipPhase || !truck.magnetedToShip)
            {
                return;
            }

            // Marks the cruiser as the magnet's attached object, so the ship carries it in orbit.
            sor.isObjectAttachedToMagnet = true;
            sor.attachedVehicle = truck;

            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // -1 means no vehicle is ordered. A pending flag left set after a magnet spawn would
            // block or mislead the next vehicle buy.
            if (terminal != null && (terminal.vehicleInDropship || terminal.orderedVehicleFromTerminal != -1))
            {
                terminal.orderedVehicleFromTerminal = -1;
                terminal.vehicleInDropship = false;
                Plugin.Logger.LogInfo("[FastBuy] cleared stale vehicle dropship flags after an orbit magnet spawn.");
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[FastBuy.VehicleStart] {e}");
        }
    }

    private static void HandleItems(Terminal terminal, int[] bought, int appended)
    {
        // A nested call leaves its items queued rather than spawning them twice.
        if (_handling)
        {
            return;
        }

        _handling = true;
        try
        {
            bool on = ModConfig.FastBuy != null && ModConfig.FastBuy.Value;
            if (!FastBuyLogic.ShouldRedirect(on, TournamentGate.Active, CurrentPlace(), false, bought.Length))
            {
                return; // off, or not applicable here: the original dropship flow stands
            }

            List<int> queue = terminal.orderedItemsFromTerminal;
            if (queue == null)
            {
                return;
            }

            // Only items that were appended by this buy are candidates. What is already queued
            // stays with the dropship.
            int[] toSpawn = FastBuyLogic.SelectToSpawn(queue, appended, bought);
            if (toSpawn.Length == 0)
            {
                return;
            }

            var spawned = new List<int>(toSpawn.Length);
            foreach (int itemIndex in toSpawn)
            {
                // Only successful spawns are recorded, so ApplyRemoval takes just those copies off
                // the queue and failed ones still arrive by dropship.
                if (TrySpawnOnShip(terminal, itemIndex))
                {
                    spawned.Add(itemIndex);
                }
            }

            List<int> next = FastBuyLogic.ApplyRemoval(queue, appended, bought, spawned);
            // The queue is rewritten only when its length or any element differs. Clear plus
            // AddRange keeps the same list instance that the terminal holds.
            bool changed = next.Count != queue.Count;
            if (!changed)
            {
                for (int i = 0; i < next.Count; i++)
                {
                    if (next[i] != queue[i]) { changed = true; break; }
                }
            }
            if (changed)
            {
                queue.Clear();
                queue.AddRange(next);
            }

            if (spawned.Count > 0)
            {
                // The in-flight count drops by the number spawned, so the dropship does not come
                // for items that are already on the floor.
                terminal.numberOfItemsInDropship = FastBuyLogic.AdjustInFlightCount(terminal.numberOfItemsInDropship, spawned.Count);
                // Clients learn the new in-flight count only through this RPC.
                SyncCount(terminal);
                MarkConsumed();
                Plugin.Logger.LogInfo($"[FastBuy] replicated {spawned.Count} item(s) onto the ship " +
                                      $"(catalogue {Format(spawned)}). Dropship queue {queue.Count}, in-flight count {terminal.numberOfItemsInDropship}.");
            }
            else if (changed)
            {
                Plugin.Logger.LogInfo("[FastBuy] removed a duplicate queue copy; nothing new was spawned.");
            }

            if (spawned.Count < toSpawn.Length)
            {
                Plugin.Logger.LogWarning($"[FastBuy] {toSpawn.Length - spawned.Count} item(s) stayed on the delivery queue (spawn failed).");
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[FastBuy] {e}");
        }
        finally
        {
            _handling = false;
        }
    }

    private static void TryRedirectOrbitVehicle(Terminal terminal, int vehicleId)
    {
        if (_vehicleHandling)
        {
            return;
        }

        _vehicleHandling = true;
        try
        {
            bool on = ModConfig.FastBuy != null && ModConfig.FastBuy.Value;
            if (!FastBuyLogic.ShouldRedirectVehicle(on, TournamentGate.Active, CurrentPlace()))
            {
                return;
            }

            if (!TrySpawnCruiserOnMagnet(terminal, vehicleId, out VehicleController truck))
            {
                Plugin.Logger.LogWarning("[FastBuy] orbit cruiser spawn failed; leaving it on the dropship queue.");
                ChatUtil.Send("The cruiser couldn't be placed on the magnet. It will come by dropship after you land.");
                return;
            }

            // Dropship flags are cleared only after a successful spawn. On failure they stay set
            // and the dropship still delivers the cruiser.
            terminal.orderedVehicleFromTerminal = -1;
            terminal.vehicleInDropship = false;
            TurnMagnetOn(StartOfRound.Instance, truck);

            Plugin.Logger.LogInfo($"[FastBuy] cruiser {vehicleId} spawned in orbit on the magnet " +
                                  $"(network id {(truck != null && truck.NetworkObject != null ? truck.NetworkObject.NetworkObjectId : 0)}).");
            ChatUtil.Send("Company Cruiser purchased: it's on the magnet, and the magnet is on.");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[FastBuy.Vehicle] {e}");
        }
        finally
        {
            _vehicleHandling = false;
        }
    }

    private static bool TrySpawnCruiserOnMagnet(Terminal terminal, int vehicleId, out VehicleController truck)
    {
        truck = null;
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || !sor.inShipPhase || RoundManager.Instance == null || terminal == null ||
            terminal.buyableVehicles == null || vehicleId < 0 || vehicleId >= terminal.buyableVehicles.Length)
        {
            return false;
        }

        BuyableVehicle buyable = terminal.buyableVehicles[vehicleId];
        if (buyable?.vehiclePrefab == null)
        {
            return false;
        }

        // Only one spawned cruiser may exist. An existing one blocks the spawn, and the purchase
        // falls back to the dropship.
        VehicleController existing = UnityEngine.Object.FindObjectOfType<VehicleController>();
        if (existing != null && existing.NetworkObject != null && existing.NetworkObject.IsSpawned)
        {
            Plugin.Logger.LogWarning("[FastBuy] a cruiser is already here; not spawning another.");
            return false;
        }

        // Instantiated at the world origin and turned 180 degrees about Y, under the round's
        // vehicles container.
        UnityEngine.GameObject gameObject = UnityEngine.Object.Instantiate(
            buyable.vehiclePrefab,
            UnityEngine.Vector3.zero,
            UnityEngine.Quaternion.Euler(0f, 180f, 0f),
            RoundManager.Instance.VehiclesContainer);
        Unity.Netcode.NetworkObject network = gameObject.GetComponent<Unity.Netcode.NetworkObject>();
        if (network == null)
        {
            UnityEngine.Object.Destroy(gameObject);
            return false;
        }

        network.Spawn(false);
        // A spawn without an id counts as failed. A spawned object is despawned over the network,
        // and an unspawned one is only destroyed locally.
        if (!network.IsSpawned || network.NetworkObjectId == 0UL)
        {
            if (network.IsSpawned) network.Despawn(true);
            else UnityEngine.Object.Destroy(gameObject);
            return false;
        }

        truck = gameObject.GetComponent<VehicleController>();
        // The secondary prefab is optional. If it fails, the cruiser stays and the purchase still
        // succeeds.
        if (buyable.secondaryPrefab != null)
        {
            UnityEngine.GameObject sidecar = UnityEngine.Object.Instantiate(
                buyable.secondaryPrefab,
                RoundManager.Instance.VehiclesContainer);
            Unity.Netcode.NetworkObject sidecarNetwork = sidecar.GetComponent<Unity.Netcode.NetworkObject>();
            if (sidecarNetwork != null) sidecarNetwork.Spawn(false);
            else UnityEngine.Object.Destroy(sidecar);
        }

        return truck != null;
    }

    private static void TurnMagnetOn(StartOfRound sor, VehicleController truck)
    {
        if (sor == null)
        {
            return;
        }

        sor.isObjectAttachedToMagnet = true;
        if (truck != null)
        {
            sor.attachedVehicle = truck;
        }

        // If the magnet is already on, the client RPC is sent again so every client shows it on.
        if (!sor.magnetOn)
        {
            sor.SetMagnetOn(true);
        }
        else
        {
            sor.SetMagnetOnClientRpc(true);
        }

        // The lever's initial state is set to on so it does not reset to off. The client RPC plays
        // the lever animation on every client.
        if (sor.magnetLever != null)
        {
            sor.magnetLever.initialBoolState = true;
            sor.magnetLever.setInitialState = true;
            sor.magnetLever.SetInitialState();
            sor.magnetLever.UpdateAnimClientRpc(true, false, -1);
        }
    }

    private static FastBuyLogic.Place CurrentPlace()
    {
        StartOfRound sor = StartOfRound.Instance;
        bool onShip = sor != null && sor.inShipPhase;
        return FastBuyLogic.ClassifyPlace(onShip, BuyService.AtCompany());
    }

    private static int QueueCount(Terminal terminal) => terminal?.orderedItemsFromTerminal?.Count ?? 0;
    /// <summary>
    /// Parent for replicated scrap: the network root of StartOfRound.elevatorTransform, else
    /// shipAnimatorObject; null when neither is a spawned network object.
    /// </summary>
    private static UnityEngine.Transform FindShipNetworkParent(StartOfRound sor)
    {
        UnityEngine.Transform elevator = sor.elevatorTransform;
        if (elevator != null)
        {
            // The NetworkObject on the elevator itself, or else on its nearest ancestor.
            Unity.Netcode.NetworkObject elevatorNetwork = elevator.GetComponent<Unity.Netcode.NetworkObject>() ?? elevator.GetComponentInParent<Unity.Netcode.NetworkObject>();
            if (IsReplicatedAnchor(elevatorNetwork)) return elevatorNetwork.transform;
        }

        if (IsReplicatedAnchor(sor.shipAnimatorObject)) return sor.shipAnimatorObject.transform;
        return null;
    }

    /// <summary>
    /// True only for a network object that is spawned with an id, so it can serve as a replicated parent.
    /// </summary>
    private static bool IsReplicatedAnchor(Unity.Netcode.NetworkObject net)
    {
        return net != null && net.IsSpawned && FastBuyLogic.CountsAsReplicated(net.NetworkObjectId, true);
    }

    private static void SyncCount(Terminal terminal)
    {
        try { terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship); }
        catch (Exception e) { Plugin.Logger.LogError($"[FastBuy.Sync] {e}"); }
    }

    /// <summary>
    /// Spawns one bought item on the ship floor near the first player spawn point, parented under the ship's
    /// spawned network root. False leaves the item on the dropship queue.
    /// </summary>
    private static bool TrySpawnOnShip(Terminal terminal, int itemIndex)
    {
        UnityEngine.GameObject go = null;
        try
        {
            if (itemIndex < 0 || terminal.buyableItemsList == null || itemIndex >= terminal.buyableItemsList.Length)
            {
                return false;
            }

            Item item = terminal.buyableItemsList[itemIndex];
            if (item == null || item.spawnPrefab == null)
            {
                return false;
            }

            StartOfRound sor = StartOfRound.Instance;
            if (sor?.elevatorTransform == null || sor.playerSpawnPositions == null || sor.playerSpawnPositions.Length == 0)
            {
                return false;
            }

            int slot = _floorSlot++;
            // Fills a 5x5 grid with 0.45 spacing around the first player spawn point. Slot 0 gives
            // an offset of (-0.9, 0.2, -0.9), slot 7 gives (0, 0.2, -0.45), and slot 25 lands on
            // slot 0 again.
            UnityEngine.Vector3 offset = new UnityEngine.Vector3((slot % 5 - 2) * 0.45f, 0.2f, (slot / 5 % 5 - 2) * 0.45f);
            UnityEngine.Vector3 worldSpot = ItemPlacer.SnapToFloor(sor.playerSpawnPositions[0].position + offset);

            go = UnityEngine.Object.Instantiate(
                item.spawnPrefab, worldSpot, UnityEngine.Quaternion.identity);
            GrabbableObject grabbable = go.GetComponent<GrabbableObject>();
            Unity.Netcode.NetworkObject net = go.GetComponent<Unity.Netcode.NetworkObject>();
            if (grabbable == null || net == null)
            {
                UnityEngine.Object.Destroy(go);
                go = null;
                return false;
            }

            grabbable.fallTime = 0f;
            grabbable.isHeld = false;
            grabbable.heldByPlayerOnServer = false;
            grabbable.floorYRot = -1;

            UnityEngine.Transform shipParent = FindShipNetworkParent(sor);
            if (shipParent == null)
            {
                Plugin.Logger.LogWarning($"[FastBuy] item {itemIndex} has no spawned ship NetworkObject; left on the dropship.");
                UnityEngine.Object.Destroy(go);
                go = null;
                return false;
            }

            // Parent while unspawned, keeping the world position, then spawn from the parented state.
            go.transform.SetParent(shipParent, true);

            // Read after parenting, so these positions are local to the ship root rather than
            // world positions.
            grabbable.targetFloorPosition = grabbable.transform.localPosition;
            grabbable.startFallingPosition = grabbable.transform.localPosition;
            net.Spawn(false);

            // A spawn without an id or without a parent counts as failed: remove it and leave the item queued.
            bool parented = grabbable.transform.parent != null;
            // An unspawned object is treated as id 0, which never counts as replicated.
            if (!FastBuyLogic.CountsAsReplicated(net.IsSpawned ? net.NetworkObjectId : 0UL, parented))
            {
                Plugin.Logger.LogWarning($"[FastBuy] item {itemIndex} did not replicate (spawned {net.IsSpawned}, id {net.NetworkObjectId}, parent {parented}); left on the dropship.");
                if (net.IsSpawned) net.Despawn(true);
                else UnityEngine.Object.Destroy(go);
                go = null;
                return false;
            }

            // From here the object is live on the network, so the catch below must not destroy it.
            go = null;

            grabbable.isInElevator = true;
            grabbable.isInShipRoom = true;
            grabbable.EnablePhysics(true);
            grabbable.EnableItemMeshes(true);
            Plugin.Logger.LogInfo($"[FastBuy] item {itemIndex} network id {net.NetworkObjectId} parented to {shipParent.name}.");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[FastBuy.Spawn] item {itemIndex}: {e}");
            if (go != null) UnityEngine.Object.Destroy(go);
            return false;
        }
    }

    private static string Format(List<int> ids) => ids == null || ids.Count == 0 ? "" : string.Join(",", ids);
}
