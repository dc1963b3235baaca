/*
 * After each landing, waits for the ship doors and then posts one chat line with the interior name
 * and the value of scrap lying outside the ship, split into regular scrap, hives and eggs.
 * OnLandingStarted starts the waiting coroutine, guarded by _watching so only one runs at a time,
 * and the coroutine calls Broadcast when it ends. Egg nests are reported separately through
 * OnEggsSpawned, deduplicated per bird until the next landing clears the set. HandleToggle
 * switches the enabled and broadcast settings that both paths read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using SimpleSell.Core;

namespace SimpleSell.Features
{
    // Morning briefing: after landing on a moon, wait for the ship doors and post one short line:
    //   • the interior:  Factory / Mansion / Mineshaft (dungeon-flow name, mapped)
    //   • today's value: "31 scrap ($902)" outside the ship, plus hives and eggs
    // Sapsucker nests are announced separately, once per bird per landing.
    internal static class DayBriefingFeature
    {
        /// <summary>
        /// Seconds of accumulated frame time after which the briefing goes out even if the doors
        /// never report open.
        /// </summary>
        const float DoorWaitLimit = 60f;

        /// <summary>
        /// True while a door-wait coroutine is running, so a repeated landing call cannot start a
        /// second one.
        /// </summary>
        static bool _watching;
        // Nests already announced; cleared on each landing.
        static readonly HashSet<int> _eggNestsAnnounced = new HashSet<int>();

        internal static void OnLandingStarted()
        {
            // The nest set is cleared before the enabled checks, so announcements reset on every
            // landing even while the briefing is off.
            _eggNestsAnnounced.Clear();
            if (!ModConfig.DayBriefing.Value || _watching || TournamentGate.Active) return;
            _watching = true;
            Plugin.Logger.LogInfo("[DayBriefing] level ready, watching for the ship doors.");
            CoroutineRunner.Instance.StartCoroutine(BriefWhenDoorsOpen());
        }

        // Fires on the first of: doors open, doors enabled for a short grace period, or
        // DoorWaitLimit seconds.
        static IEnumerator BriefWhenDoorsOpen()
        {
            const float DoorEnableGrace = 1.5f;
            float waited = 0f;
            float enabledFor = 0f;
            string how = "time limit";
            // waited sums Time.deltaTime, so it follows scaled game time rather than wall-clock
            // time.
            while (waited < DoorWaitLimit)
            {
                var startOfRound = StartOfRound.Instance;
                var animator = startOfRound?.shipDoorsAnimator;
                if (animator != null && !animator.GetBool("Closed"))
                {
                    how = "doors open";
                    break;
                }
                // enabledFor is never reset inside the loop, so the 1.5 s grace counts every frame
                // with the doors enabled, not only an unbroken run; that is about 90 frames at 60
                // fps.
                if (startOfRound != null && startOfRound.shipDoorsEnabled)
                {
                    enabledFor += Time.deltaTime;
                    if (enabledFor >= DoorEnableGrace)
                    {
                        how = "doors enabled";
                        break;
                    }
                }
                waited += Time.deltaTime;
                yield return null;
            }
            // Cleared before Broadcast so a failure there cannot leave the watcher set and block
            // later landings.
            _watching = false;
            try
            {
                Plugin.Logger.LogInfo($"[DayBriefing] briefing ({how}, {waited:0.0}s).");
                Broadcast();
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[DayBriefing] {ex}"); }
        }

        // Announces a sapsucker nest's eggs once per bird.
        internal static void OnEggsSpawned(int birdId, int[] values)
        {
            if (!ModConfig.DayBriefing.Value || values == null || values.Length == 0) return;
            if (TournamentGate.Active) return;
            // HashSet.Add returns false for a bird already seen, which ends the call. Example:
            // values {40, 52} posts "Sapsucker nest: 2 eggs ($92)".
            if (!_eggNestsAnnounced.Add(birdId)) return;
            int total = values.Sum();
            ChatUtil.Send(
                $"Sapsucker nest: {values.Length} egg{(values.Length == 1 ? "" : "s")} (${total})",
                ModConfig.DayBriefingBroadcast.Value);
        }

        static void Broadcast()
        {
            // Intentional no-op at the company.
            if (DeskHelper.HasSellDesk()) return;
            var parts = new List<string>();
            string interior = GetInteriorName();
            if (interior != null) parts.Add(interior);
            // Only scrap outside the ship counts; hives and eggs are listed on their own.
            int scrapCount = 0, scrapSum = 0, hiveCount = 0, hiveSum = 0;
            int eggCount = 0, eggSum = 0;
            int excluded = 0;
            var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
            // Vehicle bounds are computed once and reused for every item's location check.
            var vehicleBounds = ScrapScanner.ComputeVehicleBounds(vehicle);
            var items = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            foreach (var obj in items)
            {
                // Skipped: non-scrap, anything flagged in the ship room or elevator, and items
                // worth zero or less. Items ScrapScanner places anywhere other than
                // ScrapLocation.Other are counted in excluded, which only appears in the log.
                if (obj == null || obj.itemProperties == null || !obj.itemProperties.isScrap ||
                    obj.isInShipRoom || obj.isInElevator || obj.scrapValue <= 0) continue;
                if (ScrapScanner.ClassifyLocation(obj, vehicle, vehicleBounds) != ScrapLocation.Other)
                {
                    excluded++;
                    continue;
                }
                string itemName = obj.itemProperties.itemName;
                // Eggs are identified by type before the name test, so a KiwiBabyItem is never
                // counted as a hive; any other item whose name contains "hive" in any case counts
                // as one.
                if (obj is KiwiBabyItem) { eggCount++; eggSum += obj.scrapValue; continue; }
                if (itemName != null && itemName.ToLowerInvariant().Contains("hive")) { hiveCount++; hiveSum += obj.scrapValue; }
                else { scrapCount++; scrapSum += obj.scrapValue; }
            }
            if (scrapCount > 0) parts.Add($"{scrapCount} scrap (${scrapSum})");
            if (hiveCount > 0) parts.Add($"{hiveCount} hive{(hiveCount == 1 ? "" : "s")} (${hiveSum})");
            if (eggCount > 0) parts.Add($"{eggCount} egg{(eggCount == 1 ? "" : "s")} (${eggSum})");
            if (RoundManager.Instance != null)
                Plugin.Logger?.LogInfo(
                    $"[DayBriefing] scan: count={scrapCount} value={scrapSum} hives={hiveCount} (${hiveSum}) " +
                    $"eggs={eggCount} (${eggSum}) " +
                    $"excludedAboard={excluded} " +
                    $"(RoundManager.totalScrapValueInLevel={RoundManager.Instance.totalScrapValueInLevel:0})");
            if (parts.Count == 0) return;
            // Example line: "Today: Factory · 31 scrap ($902) · 1 hive ($64)". With no interior
            // and nothing found, parts is empty and nothing is sent.
            ChatUtil.Send("Today: " + string.Join(" · ", parts), ModConfig.DayBriefingBroadcast.Value);
        }

        // /briefing live | private | off (shorthand: l | p | o).
        internal static void HandleToggle(string token)
        {
            // Tokens are compared case-sensitively. "off" clears only the enabled flag and leaves
            // the broadcast choice untouched, and an empty token reports the current state.
            switch (token)
            {
                case "live": case "l":
                    // Live broadcast implies the toggle too.
                    ModConfig.DayBriefing.Value = true;
                    ModConfig.DayBriefingBroadcast.Value = true;
                    ChatUtil.Send("Day briefing: ON (live — whole crew sees it).", false);
                    break;
                case "private": case "p":
                    ModConfig.DayBriefing.Value = true;
                    ModConfig.DayBriefingBroadcast.Value = false;
                    ChatUtil.Send("Day briefing: ON (private — host only).", false);
                    break;
                case "off": case "o":
                    ModConfig.DayBriefing.Value = false;
                    ChatUtil.Send("Day briefing: OFF.", false);
                    break;
                case "":
                    string state = ModConfig.DayBriefing.Value ? (ModConfig.DayBriefingBroadcast.Value ? "ON (live)" : "ON (private)") : "OFF";
                    ChatUtil.Send($"Day briefing: {state}. Usage: /briefing live | private | off", false);
                    break;
                default:
                    ChatUtil.Send("Usage: /briefing live | private | off  (shorthand: /b l | p | o)", false);
                    break;
            }
        }

        // Maps the current dungeon flow to a readable interior name; unknown flows keep
        // their own name.
        static string GetInteriorName()
        {
            try
            {
                // Prefer the dungeon-type table, else the generator's active flow.
                var round = RoundManager.Instance;
                // No round manager or dungeon generator means no interior part in the briefing.
                if (round == null || round.dungeonGenerator == null) return null;
                var types = round.dungeonFlowTypes;
                int idx = round.currentDungeonType;
                // The flow name comes from dungeonFlowTypes at currentDungeonType when that index
                // is valid and has a flow, otherwise from the generator's active flow.
                string flowName = (types != null && idx >= 0 && idx < types.Length &&
                                  types[idx]?.dungeonFlow != null)
                    ? types[idx].dungeonFlow.name
                    : round.dungeonGenerator?.Generator?.DungeonFlow?.name;

                if (string.IsNullOrEmpty(flowName)) return null;
                // The checks below run in order on substrings, so "level1" or "factory" wins over
                // later rules and any name containing "mine" maps to Mineshaft. Example:
                // "Level2Flow" becomes Mansion, and an unmatched name is returned unchanged.
                var lowerName = flowName.ToLowerInvariant();

                // Vanilla levels map to their pretty names.
                if (lowerName.Contains("level1") || lowerName.Contains("factory")) return "Factory";
                if (lowerName.Contains("level2") || lowerName.Contains("manor") || lowerName.Contains("mansion")) return "Mansion";
                if (lowerName.Contains("level3") || lowerName.Contains("mineshaft") || lowerName.Contains("mine")) return "Mineshaft";

                return flowName;
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[DayBriefing.GetInteriorName] {ex}"); return null; }
        }

    }
}
