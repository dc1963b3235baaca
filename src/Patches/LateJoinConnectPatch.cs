using HarmonyLib;
using SimpleSell.Features;

namespace SimpleSell.Patches;

/// <summary>
/// Tells the late-join sync when the host has finished connecting a client.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
internal static class LateJoinConnectPatch
{
    [HarmonyPostfix]
    private static void Postfix(ulong clientId)
    {
        // Runs after vanilla has set up the client, so the sync sees a fully connected player.
        LateJoinSync.OnHostClientConnected(clientId);
    }
}
