/*
 * Hooks two terminal purchase paths. Each prefix records how many entries orderedItemsFromTerminal
 * held before the original call. The postfix then gives that count, with the call's inputs, to
 * FastBuyService.
 */
using HarmonyLib;
using GameNetcodeStuff;
using SimpleSell.Commands;
using SimpleSell.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Patches
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.BuyItemsServerRpc))]
    internal static class FastBuyServerRpcPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Terminal __instance, out int __state) =>
            __state = __instance?.orderedItemsFromTerminal?.Count ?? 0;

        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, int[] boughtItems, int __state) =>
            FastBuyService.FromServerRpc(__instance, boughtItems, __state);
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable))]
    internal static class FastBuyLoadPatch
    {
        /// <summary>
        /// __state already carries the count, so the typed amount goes in this static field, read
        /// before the original runs.
        /// </summary>
        private static int _qty;
        [HarmonyPrefix]
        private static void Prefix(Terminal __instance, out int __state)
        {
            // Incremented here and decremented in the postfix's finally, never below zero, so
            // Depth is above zero while LoadNewNodeIfAffordable runs.
            FastBuyScope.Depth++;
            __state = __instance?.orderedItemsFromTerminal?.Count ?? 0;
            _qty = __instance is object ? __instance.playerDefinedAmount : 0;
        }

        [HarmonyPostfix]
        private static void Postfix(Terminal __instance, TerminalNode node, int __state)
        {
            try { FastBuyService.FromLoadNode(__instance, node, __state, _qty); }
            finally { if (FastBuyScope.Depth > 0) FastBuyScope.Depth--; }
        }
    }
}
