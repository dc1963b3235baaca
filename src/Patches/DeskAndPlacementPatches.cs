using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using GameNetcodeStuff;
using SimpleSell.Core;
using SimpleSell.Features;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace SimpleSell.Patches
{
    // Host-side guard against items beamed onto the sell desk from far away.
    [HarmonyPatch(typeof(DepositItemsDesk), "AddObjectToDeskServerRpc")]
    internal static class DeskBeamGuardPatch
    {
        // Returning false skips the rpc body: the item is not put on the desk.
        [HarmonyPrefix]
        private static bool Prefix(DepositItemsDesk __instance, NetworkObjectReference grabbableObjectNetObject)
        {
            // Every failure inside this block falls through to the catch, which lets the vanilla
            // rpc run.
            try
            {
                var nm = NetworkManager.Singleton;
                // Only the host decides desk placement; clients and offline sessions pass through
                // untouched.
                if (nm == null || !nm.IsServer) return true;

                // Remote beam calls are already vetted by the item firewall, and batched
                // sales put items on the desk themselves.
                if (LobbyBridge.ItemFirewallActive()) return true;
                if (SaleDisplayAggregator.BatchedSaleInProgress) return true;

                // A reference that can't be resolved is left to the vanilla rpc; the guard only
                // blocks items it can measure.
                if (!grabbableObjectNetObject.TryGet(out var netObj, null) || netObj == null) return true;
                var item = netObj.GetComponent<GrabbableObject>();
                if (item == null) return true;

                // Distance from the desk to the item.
                Vector3 deskPos = __instance.triggerCollider != null
                    ? __instance.triggerCollider.bounds.center
                    : __instance.transform.position;
                // Range is taken from the centre of the desk's trigger area when it has one, else
                // from the desk's own position.
                float dist = Vector3.Distance(item.transform.position, deskPos);

                // The range is inclusive: with a range of 10, an item at exactly 10.0 m is allowed
                // onto the desk.
                if (dist <= ModConfig.DeskGuardRange.Value) return true;

                // Name the sender if known.
                DeskGuard.OnDeskBeamBlocked(item, dist, LobbyBridge.CurrentRemoteSender());
                // The block is reported with the sender when one is known, then the rpc body is
                // skipped.
                return false; // item stays where it lies
            }
            catch (Exception ex)
            {
                // Any failure fails OPEN: let the vanilla sale proceed.
                Plugin.Logger.LogError($"[DeskBeamGuardPatch] {ex}");
                return true;
            }
        }
    }

    // Records placed and dropped grabbable objects on the server.
    [HarmonyPatch(typeof(PlayerControllerB), "PlaceGrabbableObject")]
    internal static class PlaceGrabbableObjectTrackPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, GrabbableObject placeObject)
        {
            try
            {
                // Placements are recorded only on the server; on a client this postfix does
                // nothing.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    PlacementTracker.RecordPlacement(__instance, placeObject);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[PlacementTracker.Place] " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SetObjectAsNoLongerHeld")]
    internal static class SetObjectAsNoLongerHeldTrackPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, GrabbableObject dropObject)
        {
            try
            {
                // Same server-only rule as placing: a drop is recorded like a placement.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    PlacementTracker.RecordPlacement(__instance, dropObject);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[PlacementTracker.Drop] " + ex.Message); }
        }
    }

    // Aggregates per-item sale payouts during a batched sale (server only).
    [HarmonyPatch(typeof(DepositItemsDesk), "SellAndDisplayItemProfits")]
    internal static class SellAndDisplayItemProfitsPatch
    {
        [HarmonyPrefix]
        private static void Prefix(int profit, int newGroupCredits)
        {
            // Outside a batched sale this patch leaves the vanilla payout path untouched.
            if (!SaleDisplayAggregator.BatchedSaleInProgress) return;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            // The batch is marked as having sold before this payout is added to the running total.
            SaleDisplayAggregator.NoteBatchSold();
            SaleDisplayAggregator.Accumulate(profit, newGroupCredits);
        }
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayCreditsEarning))]
    internal static class DisplayCreditsEarningPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Returning false skips the vanilla credits popup while the aggregator wants it
            // suppressed.
            return !SaleDisplayAggregator.ShouldSuppressDisplay();
        }
    }
}
