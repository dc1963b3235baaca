namespace SimpleSell.Core;

// Pure decision logic for the Organize ship scan's false-positive shield
// (items left in a cruiser or outside the ship must not be corralled).
static class OrganizeGuards
{
    internal const float MaxBoxX = 8f;
    internal const float MaxBoxY = 4f;
    internal const float MaxBoxZ = 10f;
    // Sane abort backstop (only fires if counting stops making sense).
    internal const int AbortExtra = 40;
    internal const float AbortRatio = 1.5f;

    internal enum Loc { Ship, Cruiser, Other }

    internal static Loc Decide(bool cruiserExists, bool magneted,
                               bool childOfVehicle, bool insideCruiserBox,
                               bool shipFlags, bool childOfShip)
    {
        // Magneted items count as ship items even inside the cruiser box; the cruiser check runs
        // first so a cruiser parked in the ship still wins.
        if (cruiserExists && !magneted && (childOfVehicle || insideCruiserBox))
            return Loc.Cruiser;
        if (shipFlags || childOfShip) return Loc.Ship;
        return Loc.Other;
    }

    /// <summary>
    /// Clamps to 0..max so a bad bounds value cannot make the cruiser box huge or inverted.
    /// </summary>
    internal static float CapSize(float size, float max)
        => size > max ? max : (size < 0 ? 0 : size);

    /// <summary>
    /// Needs both a 40-item absolute jump and a 1.5x ratio, e.g. last 100 aborts only above 150; a
    /// negative last tally means none yet and never aborts.
    /// </summary>
    internal static bool ShouldAbort(int matched, int lastTally)
        => lastTally >= 0 && matched > lastTally + AbortExtra
           && matched > lastTally * AbortRatio;
}
