/*
 * Counts desk beams blocked by the sell-desk guard, logs each one with the sender when known, and
 * posts a chat warning at most once every five seconds with the number blocked since the previous
 * warning.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SimpleSell.Commands;
using SimpleSell.Core;

namespace SimpleSell.Features
{
    // Reports desk beams blocked by the sell-desk guard, with rate-limited chat alerts.
    internal static class DeskGuard
    {
        static float _lastBeamAlert;
        static int _beamBlockedSinceAlert;

        internal static void OnDeskBeamBlocked(GrabbableObject obj, float dist, ulong? sender = null)
        {
            DeskReturnCommands.NoteBlocked(obj);

            _beamBlockedSinceAlert++;
            string who = sender.HasValue
                ? $" by {LobbyBridge.PlayerName(sender.Value)} (client {sender.Value})"
                : "";
            Plugin.Logger?.LogWarning($"[DeskGuard] blocked desk beam{who}: {(obj != null ? obj.name : "?")} from {dist:F0}m away.");
            if (sender.HasValue)
            {
                LobbyBridge.ReportModdedTraffic(sender.Value, "desk beam");
            }

            // Example: a block after a quiet period warns with a count of 1 and resets it; two
            // more within five seconds stay silent, and the next block after the window reports 3.
            if (Time.realtimeSinceStartup - _lastBeamAlert < 5f) return;
            _lastBeamAlert = Time.realtimeSinceStartup;

            ChatUtil.Send(
                $"⚠ Blocked {_beamBlockedSinceAlert} item(s) beamed to the sell desk by a modded client. " +
                (LobbyBridge.Active ? "/players to review. " : "") +
                (ModConfig.AutoReturnBeamedItems.Value
                    ? "They go back on the ship by themselves."
                    : "/return puts them back on the ship."), false);
            _beamBlockedSinceAlert = 0;
        }

        /// <summary>
        /// Clears only the pending count; the five-second timer keeps running.
        /// </summary>
        internal static void Reset() => _beamBlockedSinceAlert = 0;
    }
}
