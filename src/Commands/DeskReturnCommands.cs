/*
 * Moves loose items off the sell desk and back to the ship, either when the host types /return or
 * automatically after items are beamed to the desk. NoteBlocked records the network id of each
 * beamed item in _blocked and, if auto-return is enabled, queues one delayed sweep through
 * SweepSoon, which calls Return in automatic mode. Return picks its candidates, takes any counted
 * ones off the desk's counter lists, hands them all to ItemPlacer.ReturnToShip, then forgets their
 * ids. _sweepQueued ensures only one sweep is waiting at a time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SimpleSell.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Commands;

// /return: any loose grabbable near the sell desk, or one that was beamed to the
// desk, is taken off the counter and walked back to the ship.
internal static class DeskReturnCommands
{
    /// <summary>
    /// Set while a sweep coroutine is pending, so a burst of beamed items queues a single sweep.
    /// </summary>
    private static bool _sweepQueued;

    // Called when an item is beamed to the desk. Schedules a sweep a short time
    // afterwards so beamed items are returned automatically.
    internal static void NoteBlocked(GrabbableObject obj)
    {
        if (obj == null || obj.NetworkObject == null) return;
        // The id is recorded even when auto-return is off, so a later typed /return still picks
        // the item up wherever it landed.
        _blocked.Add(obj.NetworkObject.NetworkObjectId);
        if (_sweepQueued || !ModConfig.AutoReturnBeamedItems.Value) return;
        _sweepQueued = true;
        try { CoroutineRunner.Instance.StartCoroutine(SweepSoon()); }
        catch (System.Exception ex)
        {
            // Cleared on failure so the next beamed item can try to queue a sweep again.
            _sweepQueued = false;
            Plugin.Logger.LogError($"[Return] couldn't queue the sweep: {ex}");
        }
    }

    private static IEnumerator SweepSoon()
    {
        yield return new WaitForSeconds(2.5f); // let the beam-over settle
        // Cleared before the sweep runs, so items beamed during or after it queue a fresh sweep.
        _sweepQueued = false;
        Return(null, automatic: true);
    }

    // ids of items that were beamed to the desk
    private static readonly HashSet<ulong> _blocked = new();

    /// <summary>
    /// Drops every remembered beamed id without moving anything.
    /// </summary>
    internal static void Reset() => _blocked.Clear();

    internal static void Return(string arg) => Return(arg, automatic: false);

    private static void Return(string arg, bool automatic)
    {
        try
        {
            var net = NetworkManager.Singleton;
            // Automatic sweeps fail silently; only a typed command gets a chat reply.
            if (net == null || !net.IsHost) { if (!automatic) ChatUtil.Send("/return is host-only."); return; }
            var desk = Object.FindObjectOfType<DepositItemsDesk>();
            if (desk == null) { if (!automatic) ChatUtil.Send("No sell desk here: /return works at the Company."); return; }
            float range = 12f;
            // An unparsable argument keeps the 12m default, and a parsed one is clamped, so "100"
            // searches 60m and "0.2" searches 1m.
            if (!string.IsNullOrWhiteSpace(arg) && float.TryParse(arg.Trim(), out var requested)) range = Mathf.Clamp(requested, 1f, 60f);
            // Distance is measured from the centre of the desk's trigger area when there is one,
            // else from the desk object itself.
            Vector3 deskPos = desk.triggerCollider != null ? desk.triggerCollider.bounds.center : desk.transform.position;

            // flagged as beamed there, or (a typed /return) near the desk
            var candidates = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
                .Where(o => o != null && o.itemProperties != null && o.NetworkObject != null && o.NetworkObject.IsSpawned)
                .Where(o => !o.isHeld && !o.isPocketed && !(o is RagdollGrabbableObject))
                .Where(o => _blocked.Contains(o.NetworkObject.NetworkObjectId) ||
                            !automatic && Vector3.Distance(o.transform.position, deskPos) <= range)
                .ToList();
            // An automatic sweep considers only remembered beamed items, never nearby ones, so an
            // empty list here is common and stays quiet.
            if (candidates.Count == 0)
            {
                if (!automatic) ChatUtil.Send($"Nothing to bring back from the desk (looked within {range:0}m).");
                return;
            }

            // Items are taken off the counter before the move, so the desk stops counting them as
            // sold.
            int uncounted = 0;
            foreach (var obj in candidates)
                if (TakeOffCounter(desk, obj)) uncounted++;
            // `moved` is the count ReturnToShip reports, which can differ from the candidate
            // count.
            int moved = ItemPlacer.ReturnToShip(candidates);
            foreach (var obj in candidates)
                if (obj?.NetworkObject != null) _blocked.Remove(obj.NetworkObject.NetworkObjectId);
            // The value sums the scrap value of every candidate, not only the ones counted as
            // moved.
            int value = candidates.Where(o => o.itemProperties.isScrap).Sum(o => o.scrapValue);
            ChatUtil.Send((automatic ? "Put " : "Brought ") +
                          $"{moved} item(s) back on the ship" + (automatic ? " that were beamed to the desk" : " from the desk") +
                          (value > 0 ? $" (${value})" : "") +
                          (uncounted > 0 ? $", {uncounted} taken off the counter" : "") + ".", true);
            Plugin.Logger.LogInfo($"[Return] {moved} item(s) back to the ship, {uncounted} off the counter, ${value}.");
        }
        catch (System.Exception ex) { Plugin.Logger.LogError($"[DeskReturnCommands.Return] {ex}"); ChatUtil.Send("Couldn't bring the items back — see the BepInEx log."); }
    }

    // out of the counter lists too, so the desk no longer counts them
    private static bool TakeOffCounter(DepositItemsDesk desk, GrabbableObject obj)
    {
        try
        {
            // Items not on the counter are left alone and return false, so they are not counted as
            // taken off.
            if (desk.itemsOnCounter == null || !desk.itemsOnCounter.Contains(obj)) return false;
            int idx = desk.itemsOnCounter.IndexOf(obj);
            // The item list and the network-object list are removed at the same index to keep the
            // two parallel lists aligned.
            desk.itemsOnCounter.RemoveAt(idx);
            if (desk.itemsOnCounterNetworkObjects != null && idx < desk.itemsOnCounterNetworkObjects.Count)
                desk.itemsOnCounterNetworkObjects.RemoveAt(idx);
            // The stored amount is re-synced to the list length instead of being decremented.
            desk.itemsOnCounterAmount = desk.itemsOnCounter.Count;
            return true;
        }
        catch (System.Exception ex) { Plugin.Logger.LogWarning($"[Return] couldn't take {obj?.itemProperties?.itemName} off the counter: {ex.Message}"); return false; }
    }
}
