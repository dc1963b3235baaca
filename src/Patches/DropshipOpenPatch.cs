/*
 * On the host, a snapshot of delivery ids is taken before the dropship doors open on the server.
 * Harmony passes that set through __state to the postfix, which gives it to
 * DropshipDeliveries.RecordNew.
 */
using HarmonyLib;
using SimpleSell.Features;
using System.Collections.Generic;
using Unity.Netcode;

namespace SimpleSell.Patches
{
    [HarmonyPatch(typeof(ItemDropship), "OpenShipDoorsOnServer")]
    internal static class DropshipOpenPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ItemDropship __instance, out HashSet<int> __state)
        {
            // A null state makes the postfix do nothing whenever a guard below returns early or
            // the snapshot throws.
            __state = null;
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return;
                if (!__instance.shipLanded || __instance.shipDoorsOpened || __instance.itemsToDeliver.Count == 0) return;
                __state = DropshipDeliveries.SnapshotIds();
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[DropshipOpenPatch.Prefix] {e}"); }
        }

        [HarmonyPostfix]
        private static void Postfix(HashSet<int> __state)
        {
            try { if (__state != null) DropshipDeliveries.RecordNew(__state); }
            catch (System.Exception e) { Plugin.Logger.LogError($"[DropshipOpenPatch.Postfix] {e}"); }
        }
    }
}
