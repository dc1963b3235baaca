using System;
using SimpleSell.Commands;
using SimpleSell.Core;

namespace SimpleSell.Features;

/// <summary>
/// Scrap Update: prints a summary line at every hour turn — the in-game time followed by the scrap value
/// on the ship and the cruiser, with protected equipment noted separately. Live posts to everyone,
/// private to this machine only. The line is a scrap NUMBER, never a contents list.
/// </summary>
internal static class ScrapUpdateFeature
{
    internal static bool Enabled { get; private set; }
    internal static bool Broadcast { get; private set; }

    internal static void Enable(bool broadcast)
    {
        Enabled = true;
        Broadcast = broadcast;
        ChatUtil.Send(broadcast ? "Scrap Update Enabled (Live)" : "Scrap Update Enabled (Private)");
        // Posts at once rather than waiting for the next hour turn.
        PostUpdateLine();
    }

    internal static void Disable()
    {
        Enabled = false;
        Broadcast = false;
        ChatUtil.Send("Scrap Update Disabled");
    }

    internal static void SetDisplayMode(UpdateDisplayMode mode)
    {
        // Written to the config entry, so the mode persists.
        ModConfig.UpdateMode.Value = mode;
        ChatUtil.Send($"Scrap update mode: {mode}");
        if (Enabled)
        {
            PostUpdateLine();
        }
    }

    internal static void OnHourChanged()
    {
        // The hour turn refreshes the tally cache whether or not Scrap Update is enabled.
        OrganizeService.RefreshTallies();
        if (!Enabled) return;
        PostUpdateLine();
    }

    /// <summary>
    /// The whole update line — the in-game clock followed by the figures. Every non-error path posts this
    /// exact shape so consecutive updates always read as a repeating, single-line pattern.
    /// </summary>
    private static void PostUpdateLine()
    {
        string time = TimeUtil.FormatGameTime();

        VehicleController vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
        bool hasVehicle = vehicle != null;
        bool magnetted = hasVehicle && vehicle.magnetedToShip;

        int shipTotal = 0, cruiserTotal = 0, protectedValue = 0;
        try
        {
            // Filtered and unfiltered scans over the same places. Their difference is the value
            // that the filter hides.
            var all = ScrapScanner.ScanAll(true, true);
            var allUnfiltered = ScrapScanner.ScanAll(true, false);
            shipTotal = ScrapScanner.SumValue(all, ScrapLocation.Ship);
            cruiserTotal = ScrapScanner.SumValue(all, ScrapLocation.Cruiser);
            // This holds a dollar value, not an item count. For example, 500 unfiltered against
            // 420 filtered gives 80.
            protectedValue = ScrapScanner.SumValue(allUnfiltered, ScrapLocation.Ship)
                           + ScrapScanner.SumValue(allUnfiltered, ScrapLocation.Cruiser) - shipTotal - cruiserTotal;
            Plugin.Logger?.LogInfo($"[ScrapUpdate] mode={ModConfig.UpdateMode.Value} ship={shipTotal} cruiser={cruiserTotal} magneted={magnetted}");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[ScrapUpdate] value computation failed: {e}");
            // Even on failure the hour line still posts the time, with "$?" in place of the value.
            ChatUtil.SendRaw($"<color=#5fe35f>{time} — ship scrap: $?</color>", Broadcast);
            return;
        }

        int total = shipTotal + cruiserTotal;
        string scrapLine = FormatValueLine(shipTotal, cruiserTotal, total, hasVehicle, magnetted);

        // Protected equipment never rides counts, and a line that hides a laid value would read as whole.
        if (protectedValue > 0)
        {
            scrapLine += $" (+${protectedValue} protected)";
        }

        ChatUtil.SendRaw($"<color=#5fe35f>{time} — {scrapLine}</color>", Broadcast);
    }

    /// <summary>
    /// The value phrase of the update line — a NUMBER, never a contents list. The mode always names what it
    /// sums; a magnetted cruiser is already counted in ship, so its mode notes that instead of a $0.
    /// </summary>
    private static string FormatValueLine(int ship, int cruiser, int total, bool hasVehicle, bool magnetted)
    {
        UpdateDisplayMode mode = ModConfig.UpdateMode.Value;
        if (mode == UpdateDisplayMode.Ship) return $"ship: ${ship}";
        if (mode == UpdateDisplayMode.Cruiser)
        {
            if (!hasVehicle) return "cruiser: no cruiser";
            if (magnetted) return "cruiser: magnetted (counted in ship)";
            return $"cruiser: ${cruiser}";
        }
        if (mode == UpdateDisplayMode.Combined) return $"ship scrap: ${total}";
        // Both (default): "ship · total" alone cannot be told apart from ship-only, so the total and
        // vehicle lines are always named, and a magnetted cruiser's separate line becomes a note.
        if (magnetted) return $"ship (incl. magnetted cruiser): ${total}";
        // With no cruiser, the total equals ship and is still named, so the line keeps the same
        // shape in every state.
        if (!hasVehicle) return $"ship: ${ship} · total: ${total}";
        return $"ship: ${ship} · cruiser: ${cruiser} · total: ${total}";
    }

    /// <summary>
    /// On reaching orbit: when auto-merge is enabled and the tournament gate is not active, merge the
    /// scrap and then organize it.
    /// </summary>
    internal static void OnReachedOrbit()
    {
        if (!ModConfig.AutoMergeOnOrbit.Value || TournamentGate.Active)
        {
            return;
        }

        // Merge first (so sets count as one stacked item), then organize.
        UtilityCommands.Merge(null, true);
        OrganizeService.OrganizeScrap("", true);
    }
}
