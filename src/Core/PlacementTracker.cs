/*
 * Remembers which player last set each grabbable object down, and later confirms that the object
 * is still where that player left it. RecordPlacement stores a snapshot in a shared static
 * dictionary. TryPlacedBy compares that snapshot with the object's current state. Forget removes
 * an entry, and Prune removes entries once the dictionary grows large.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SimpleSell.Core {

internal static class PlacementTracker {

    private static readonly Dictionary<GrabbableObject, Record> Records = new Dictionary<GrabbableObject, Record>();
    /// <summary>
    /// Pruning runs inside RecordPlacement only when the dictionary holds more than this many
    /// entries, not on every call.
    /// </summary>
    private const int PruneAbove = 512;

    private struct Record {
        public ulong PlayerId;
        public float Time;
        public Transform Parent;
        public Vector3 Target;
    }

    internal static void RecordPlacement(PlayerControllerB player, GrabbableObject obj) {
        if (player == null || obj == null) return;
        if (Records.Count > PruneAbove) Prune();

        // Assigning through the indexer overwrites any earlier record, so only the latest
        // placement of an object counts.
        Records[obj] = new Record {
            PlayerId = player.playerClientId,
            Time = Time.realtimeSinceStartup,
            Parent = obj.transform.parent,
            Target = obj.targetFloorPosition
        };
    }

    internal static void Forget(GrabbableObject obj) {
        if (obj != null) Records.Remove(obj);
    }

    internal static bool TryPlacedBy(GrabbableObject obj, ulong playerId, out float secondsAgo) {
        secondsAgo = 0f;
        if (obj == null || !Records.TryGetValue(obj, out Record rec)) return false;
        if (rec.PlayerId != playerId) return false;
        // Any mismatch means the object moved after the record was taken: it was picked up, it was
        // reparented, or its floor target shifted by more than 0.1 units (0.01 is the squared
        // distance).
        if (obj.isHeld || obj.isPocketed || obj.heldByPlayerOnServer) return false;
        if (obj.transform.parent != rec.Parent) return false;
        if ((obj.targetFloorPosition - rec.Target).sqrMagnitude > 0.01f) return false;
        secondsAgo = Time.realtimeSinceStartup - rec.Time;
        return true;
    }

    private static void Prune() {
        var stale = new List<GrabbableObject>();
        foreach (var kv in Records) {
            // Destroyed keys, which compare equal to null, are dropped, as are held or reparented
            // ones; removal waits for a second loop because a dictionary cannot change while it is
            // enumerated.
            if (kv.Key == null || kv.Key.isHeld || kv.Key.transform.parent != kv.Value.Parent) stale.Add(kv.Key);
        }
        foreach (var key in stale) Records.Remove(key);
    }
}
}
