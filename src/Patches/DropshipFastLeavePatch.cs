/*
 * On the server at the Company, once a non-vehicle dropship opens its doors, this starts a
 * coroutine that sends the ship off early. The coroutine waits for the doors to report open, then
 * waits the configured delay. It then re-checks every condition and calls the vanilla leave RPC.
 * When a batched order asks for a quick return, the ship timer is preset first so the next batch
 * lands sooner.
 */
using HarmonyLib;
using System.Collections;
using SimpleSell.Commands;
using SimpleSell.Core;
using SimpleSell.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Patches
{
    /// <summary>At the Company, vanilla dropships idle ~30s after the doors open; this sends them off sooner.</summary>
    [HarmonyPatch(typeof(ItemDropship), nameof(ItemDropship.OpenShipDoorsOnServer))]
    internal static class DropshipFastLeavePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDropship __instance)
        {
            try
            {
                if (!ModConfig.CompanyDropshipFastLeave.Value) return;
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                if (__instance == null || __instance.deliveringVehicle) return;
                if (!BuyService.AtCompany()) return;
                CoroutineRunner.Instance.StartCoroutine(LeaveSoon(__instance));
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[FastLeave] {e}"); }
        }

        private static IEnumerator LeaveSoon(ItemDropship ship)
        {
            float waited = 0f;
            // Polls once per frame, for at most about 5 seconds of accumulated deltaTime. If the
            // doors never report open, the loop still ends and the check below exits without
            // sending the ship.
            while (ship != null && !ship.shipDoorsOpened && waited < 5f) { waited += Time.deltaTime; yield return null; }
            yield return new WaitForSeconds(ModConfig.CompanyDropshipLeaveDelay.Value);
            try
            {
                // Host, ship and location can all change during the waits, so each is checked
                // again before acting.
                if (ship == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) yield break;
                if (!ship.shipLanded || !ship.shipDoorsOpened || ship.deliveringVehicle) yield break;
                if (!BuyService.AtCompany()) yield break;

                ship.timesPlayedWithoutTurningOff = 0;
                // Clearing shipLanded also makes the re-check above fail for any later coroutine
                // on the same ship, so it is sent off only once.
                ship.shipLanded = false;
                // Batched orders: shorten the return so the next batch lands sooner.
                if (BuyCommands.BatchWantsQuickReturn(BuyService.FindTerminal()))
                    ship.shipTimer = Mathf.Max(0f, 40f - ModConfig.NextBatchArrivalSeconds.Value);
                // Example: with NextBatchArrivalSeconds at 15 the timer is set to 25, which is 15
                // short of 40. The 8–40 config range keeps the result between 0 and 32.
                ship.ShipLeaveClientRpc();

                Plugin.Logger.LogInfo("[FastLeave] Company dropship sent off after delivery.");
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[FastLeave] {e}"); }
        }
    }
}
