using System;
using HarmonyLib;
using SimpleSell.Features;
using Unity.Netcode;

namespace SimpleSell.Patches;

/// <summary>
/// Sees every modded message received in this lobby, whoever sent it, on both the named
/// and the unnamed path.
///
/// This never skips or alters the message. It reports, it cannot break.
/// </summary>
[HarmonyPatch(typeof(CustomMessagingManager), "InvokeNamedMessage")]
internal static class NamedMessageGuardPatch
{
    /// <summary>
    /// A prefix that always returns void, so the message is still delivered whatever this does.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(ulong sender, ulong hash)
    {
        try
        {
            // Messages from the mod's own suite are not reported as foreign traffic.
            if (LobbyGuard.IsSuiteMessage(hash))
            {
                return; // our own traffic
            }

            LobbyGuard.OnModdedTraffic(sender, "named message");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[NamedMessageGuardPatch] {ex}");
        }
    }
}

[HarmonyPatch(typeof(CustomMessagingManager), "InvokeUnnamedMessage")]
internal static class UnnamedMessageGuardPatch
{
    [HarmonyPrefix]
    private static void Prefix(ulong clientId)
    {
        try
        {
            // Unnamed messages carry no hash to tell the mod's own traffic apart, so all of them
            // are reported.
            LobbyGuard.OnModdedTraffic(clientId, "unnamed message");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[UnnamedMessageGuardPatch] {ex}");
        }
    }
}
