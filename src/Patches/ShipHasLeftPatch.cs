/*
 * When the ship has left, the host tells the scrap update feature it has reached orbit. Clients
 * skip this, and errors are logged without stopping the game's method.
 */
using HarmonyLib;
using System;
using Unity.Netcode;

namespace SimpleSell.Patches
{
    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    internal static class ShipHasLeftPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return;
                Features.ScrapUpdateFeature.OnReachedOrbit();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[ShipHasLeftPatch] {e}");
            }
        }
    }
}
