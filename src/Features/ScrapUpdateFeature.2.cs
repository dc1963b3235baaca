using System;
using SimpleSell.Commands;
using SimpleSell.Core;

namespace SimpleSell.Features
{
    internal static class ScrapUpdateFeature
    {
        internal static bool Enabled { get; private set; }
        internal static bool Broadcast { get; private set; }

        /// <summary>
        /// The first line is posted right away, without waiting for the next hour.
        /// </summary>
        internal static void Enable(bool broadcast)
        {
            Enabled = true;
            Broadcast = broadcast;
            ChatUtil.Send(broadcast ? "Scrap Update Enabled (Live)" : "Scrap Update Enabled (Private)");
            PostUpdateLine();
        }

        internal static void Disable()
        {
            Enabled = false;
            Broadcast = false;
            ChatUtil.Send("Scrap Update Disabled");
        }

        // /setscrapupdate ship|cruiser|combined — persists across sessions,
        // and refreshes the live line when updates are already on.
        internal static void SetDisplayMode(UpdateDisplayMode mode)
        {
            ModConfig.UpdateMode.Value = mode;
            ChatUtil.Send($"Scrap update mode: {mode}");
            if (Enabled) PostUpdateLine();
        }

        internal static void OnHourChanged()
        {
            // Tallies refresh every hour even when the chat line is off.
            OrganizeService.RefreshTallies();

            if (!Enabled) return;
            PostUpdateLine();
        }

        private static void PostUpdateLine()
        {
            string time = TimeUtil.FormatGameTime();

            var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
            bool hasVehicle = vehicle != null;
            // A magnetted cruiser is folded into ship values, and the value line uses this flag to
            // say so.
            bool magnetted = hasVehicle && vehicle.magnetedToShip;

            int ship = 0, cruiser = 0, protectedValue = 0;
            int total;
            string value;
            try
            {
                // The scans differ only in their second flag; the difference of their sums, less
                // ship and cruiser, is reported as the protected value.
                var all = ScrapScanner.ScanAll(true, true);
                var allSellable = ScrapScanner.ScanAll(true, false);
                ship = ScrapScanner.SumValue(all, ScrapLocation.Ship);
                cruiser = ScrapScanner.SumValue(all, ScrapLocation.Cruiser);
                protectedValue = ScrapScanner.SumValue(allSellable, ScrapLocation.Ship)
                               + ScrapScanner.SumValue(allSellable, ScrapLocation.Cruiser)
                               - ship - cruiser;
                // Visibility when mode inputs look wrong.
                Plugin.Logger?.LogInfo($"[ScrapUpdate] mode={ModConfig.UpdateMode.Value} ship={ship} " +
                    $"cruiser={cruiser} magneted={magnetted}");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[ScrapUpdate] value computation failed: {ex}");
                // On failure a placeholder line with "$?" still goes out, so the hourly post is
                // not silently skipped.
                ChatUtil.SendRaw($"<color=#5fe35f>{time} — ship scrap: $?</color>", broadcast: Broadcast);
                return;
            }
            // Total is ship plus cruiser and never includes protected value, which is added to the
            // line on its own.
            total = ship + cruiser;

            value = FormatValueLine(ship, cruiser, total, hasVehicle, magnetted);
            if (protectedValue > 0) value += $" (+${protectedValue} protected)";
            ChatUtil.SendRaw($"<color=#5fe35f>{time} — {value}</color>", broadcast: Broadcast);
        }

        // Pure selector for the value line.
        private static string FormatValueLine(int ship, int cruiser, int total,
            bool hasVehicle, bool magnetted)
        {
            switch (ModConfig.UpdateMode.Value)
            {
                case UpdateDisplayMode.Ship: return $"ship: ${ship}";
                case UpdateDisplayMode.Cruiser:
                    if (!hasVehicle) return "cruiser: no cruiser";
                    if (magnetted) return "cruiser: magnetted (counted in ship)";
                    return $"cruiser: ${cruiser}";
                case UpdateDisplayMode.Combined: return $"ship scrap: ${total}";
                // Covers the default mode and any other value; a magnetted cruiser gets a single
                // combined figure.
                default:
                    if (magnetted) return $"ship (incl. magnetted cruiser): ${total}";
                    if (!hasVehicle) return $"ship: ${ship} · total: ${total}";
                    return $"ship: ${ship} · cruiser: ${cruiser} · total: ${total}";
            }
        }

        // Merge and organize scrap on reaching orbit.
        internal static void OnReachedOrbit()
        {
            if (!ModConfig.AutoMergeOnOrbit.Value) return;
            // Auto merge and organize never run while the tournament gate is active.
            if (TournamentGate.Active) return;
            UtilityCommands.Merge(args: null, broadcast: true);
            // An empty name argument passed on to the organize call.
            OrganizeService.OrganizeScrap("", true);
        }
    }
}
