using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using SimpleSell.Core;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SimpleSell.Features
{
    // Tracks items that appeared between a snapshot and a later sweep, i.e. dropship deliveries.
    internal static class DropshipDeliveries
    {
        /// <summary>
        /// Holds object references; destroyed Unity objects compare equal to null and are pruned in
        /// RecordNew.
        /// </summary>
        static readonly HashSet<GrabbableObject> Delivered = new HashSet<GrabbableObject>();

        internal static HashSet<int> SnapshotIds()
        {
            var ids = new HashSet<int>();
            foreach (var o in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
                ids.Add(o.GetInstanceID());
            return ids;
        }

        // Everything not in the snapshot counts as delivered; destroyed entries are dropped.
        internal static void RecordNew(HashSet<int> before)
        {
            int added = 0;
            foreach (var o in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
                if (!before.Contains(o.GetInstanceID())) { Delivered.Add(o); added++; }
            // Destroyed items are dropped after the new ones are added.
            Delivered.RemoveWhere(o => o == null);
            if (added > 0) Plugin.Logger.LogInfo($"[Dropship] tracked {added} delivered item(s)");
        }

        // Delivered and not held by anyone.
        internal static bool IsWaitingDelivery(GrabbableObject o) =>
            o != null && Delivered.Contains(o) && !o.isHeld && !o.heldByPlayerOnServer;

        /// <summary>
        /// Removing an object that isn't tracked has no effect.
        /// </summary>
        internal static void Forget(GrabbableObject o) => Delivered.Remove(o);
    }
}
