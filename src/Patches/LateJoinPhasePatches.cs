using HarmonyLib;
using SimpleSell.Features;

namespace SimpleSell.Patches;

/// <summary>
/// Re-evaluates the late-join state whenever the ship lands, is ready to land, or leaves.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "StartGame")]
internal static class LateJoinLandingPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Each phase change can open or close the late-join window, so it is recomputed after the
        // game's own handling.
        LateJoin.Refresh(false);
    }
}

[HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
internal static class LateJoinOrbitPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        LateJoin.Refresh(false);
    }
}

[HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
internal static class LateJoinDepartPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        LateJoin.Refresh(false);
    }
}
