/*
 * Finds sellable grabbable objects in the scene and tags each with a location: Ship, Cruiser or
 * Other. ScanAll looks up the vehicle and its bounds once, filters every object through
 * IsSellable, and passes the shared vehicle data into ClassifyLocation. ClassifyLocation gathers
 * facts about the object and leaves the final choice to OrganizeGuards.Decide. SumValue then
 * totals the resulting items, optionally for a single location.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;

namespace SimpleSell.Core
{
    /// <summary>
    /// Value reads scrapValue live on each access, so it follows later changes and yields 0 once
    /// the object is destroyed.
    /// </summary>
    internal sealed class ScrapItem
    {
        internal GrabbableObject Object;
        internal bool IsBody;
        internal ScrapLocation Location;
        internal int Value => Object != null ? Object.scrapValue : 0;
    }

    internal static class ScrapScanner
    {
        private static bool _loggedEquipmentReject;
        internal static int LastTallyCount = -1;

        internal static bool IsBody(GrabbableObject obj)
        {
            if (obj == null) return false;
            if (obj is RagdollGrabbableObject) return true;
            var name = obj.itemProperties != null ? obj.itemProperties.itemName : null;
            // Besides ragdolls, any item whose name contains "body" in any letter case counts as a
            // body.
            return name != null && name.ToLowerInvariant().Contains("body");
        }

        internal static List<ScrapItem> ScanAll(bool shipAndCruiserOnly = true, bool applyExclusions = true)
        {
            var found = new List<ScrapItem>();
            try
            {
                // The vehicle and its bounds are computed once per scan and reused for every
                // object, instead of once per object.
                var vehicle = Object.FindObjectOfType<VehicleController>();
                Bounds? bounds = ComputeVehicleBounds(vehicle);
                var all = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
                foreach (var obj in all)
                {
                    if (!IsSellable(obj, applyExclusions)) continue;
                    ScrapLocation loc = ClassifyLocation(obj, vehicle, bounds);
                    // When restricted to ship and cruiser, objects classified as Other are left
                    // out.
                    if (shipAndCruiserOnly && loc == ScrapLocation.Other) continue;
                    found.Add(new ScrapItem { Object = obj, IsBody = IsBody(obj), Location = loc });
                }
            }
            catch (System.Exception e)
            {
                // An exception is logged rather than thrown, and items found before it are still
                // returned.
                Plugin.Logger.LogError($"[ScrapScanner.ScanAll] {e}");
            }
            return found;
        }

        internal static ScrapLocation ClassifyLocation(GrabbableObject obj, VehicleController vehicle = null, Bounds? vehicleBounds = null)
        {
            if (obj == null) return ScrapLocation.Other;
            // When called on its own, the vehicle is looked up here; with no vehicle, Decide
            // receives false for every vehicle check.
            if (vehicle == null) vehicle = Object.FindObjectOfType<VehicleController>();
            bool magnetedToShip = vehicle != null && vehicle.magnetedToShip;

            bool underVehicleTransform = false;
            bool insideVehicleBounds = false;
            // When the vehicle is magneted to the ship, the child and bounds checks are skipped
            // and only that flag goes to Decide.
            if (vehicle != null && !magnetedToShip)
            {
                underVehicleTransform = obj.transform.IsChildOf(vehicle.transform);
                if (!underVehicleTransform)
                {
                    if (vehicleBounds == null) vehicleBounds = ComputeVehicleBounds(vehicle);
                    // The position is converted into the vehicle's local space because the bounds
                    // are built in that space.
                    insideVehicleBounds = vehicleBounds != null &&
                        vehicleBounds.Value.Contains(vehicle.transform.InverseTransformPoint(obj.transform.position));
                }
            }

            Transform elevatorTransform = StartOfRound.Instance?.elevatorTransform;
            bool isUnderElevatorTransform = elevatorTransform != null && obj.transform.IsChildOf(elevatorTransform);

            OrganizeGuards.Loc loc = OrganizeGuards.Decide(vehicle != null, magnetedToShip, underVehicleTransform, insideVehicleBounds, obj.isInShipRoom || obj.isInElevator, isUnderElevatorTransform);
            // Ship and Cruiser map straight across; any other result becomes Other.
            return loc == OrganizeGuards.Loc.Ship ? ScrapLocation.Ship : (loc == OrganizeGuards.Loc.Cruiser ? ScrapLocation.Cruiser : ScrapLocation.Other);
        }

        /// <summary>
        /// Builds a box in the vehicle's local space that encloses every solid collider of the
        /// vehicle, so the box turns with the vehicle. Returns null when there is no vehicle or no
        /// qualifying collider.
        /// </summary>
        internal static Bounds? ComputeVehicleBounds(VehicleController vehicle)
        {
            if (vehicle == null) return null;
            Transform vt = vehicle.transform;
            bool any = false;
            Bounds result = new Bounds();
            foreach (var col in vehicle.GetComponentsInChildren<Collider>())
            {
                // Disabled and trigger colliders are skipped, as are colliders under a grabbable
                // object or a player, so loose items and riders do not enlarge the box.
                if (col == null || !col.enabled || col.isTrigger) continue;
                if (col.GetComponentInParent<GrabbableObject>() != null) continue;
                if (col.GetComponentInParent<PlayerControllerB>() != null) continue;
                Bounds colBounds = col.bounds;
                Vector3 mn = colBounds.min, mx = colBounds.max;
                // The three low bits of i pick min or max on each axis, giving all eight corners.
                // For example, i = 5 (binary 101) yields (max.x, min.y, max.z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 world = new Vector3(
                        (i & 1) == 0 ? mn.x : mx.x,
                        (i & 2) == 0 ? mn.y : mx.y,
                        (i & 4) == 0 ? mn.z : mx.z);
                    Vector3 local = vt.InverseTransformPoint(world);
                    // The first corner seeds a zero-size box, and every later corner grows it.
                    if (!any) { result = new Bounds(local, Vector3.zero); any = true; }
                    else result.Encapsulate(local);
                }
            }
            if (!any) return null;
            // Adds 1.5 to the height, which is 0.75 above and 0.75 below, before each axis is
            // passed through OrganizeGuards.CapSize with its own maximum; setting size keeps the
            // center.
            result.Expand(new Vector3(0f, 1.5f, 0f));
            result.size = new Vector3(
                OrganizeGuards.CapSize(result.size.x, OrganizeGuards.MaxBoxX),
                OrganizeGuards.CapSize(result.size.y, OrganizeGuards.MaxBoxY),
                OrganizeGuards.CapSize(result.size.z, OrganizeGuards.MaxBoxZ));
            return result;
        }

        internal static int SumValue(IEnumerable<ScrapItem> items, ScrapLocation? location = null)
        {
            int sum = 0;
            foreach (var it in items)
            {
                // With no location given, every item counts; otherwise only items at that location
                // are summed.
                if (location.HasValue && it.Location != location.Value) continue;
                sum += it.Value;
            }
            return sum;
        }

        private static bool IsSellable(GrabbableObject obj, bool applyExclusions = true)
        {
            if (obj == null || obj.itemProperties == null) return false;
            if (obj.isHeld || !obj.grabbable) return false;
            // Items that are not scrap are rejected unless they are bodies; the info line is
            // logged only on the first such rejection, through the static flag.
            if (!obj.itemProperties.isScrap && !IsBody(obj))
            {
                if (!_loggedEquipmentReject)
                {
                    _loggedEquipmentReject = true;
                    Plugin.Logger?.LogInfo("[ScrapScanner] IsSellable rejects isScrap==false equipment (by design).");
                }
                return false;
            }
            // Negative values are rejected, while zero-value items remain sellable.
            if (obj.scrapValue < 0) return false;
            // Passing applyExclusions false skips both the exclusion and gear lists, which lets
            // ComputeAchievableRaw measure what the lists hold back.
            if (applyExclusions && ExclusionList.Contains(obj.itemProperties.itemName)) return false;
            if (applyExclusions && GearList.Contains(obj.itemProperties.itemName)) return false;
            return true;
        }
    }
}
