/*
 * BepInEx entry point. It publishes the instance and logger, binds the config, turns the day
 * briefing off, applies the Harmony patches and installs the RPC firewall, in that order. SellApi
 * gives other plugins the gear list and desk hooks, each wrapped so a failure does not reach the
 * caller.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;

namespace SimpleSell
{
    [BepInPlugin("local.simplesell", "SimpleSell", "0.1.44")]
    public class Plugin : BaseUnityPlugin
    {
        internal static new ManualLogSource Logger { get; private set; }
        public static Plugin Instance { get; private set; }

        private readonly Harmony _harmony = new Harmony("local.simplesell");

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            ModConfig.Init(Config);
            // Set after Init, so the briefing starts off every launch whatever the file holds.
            ModConfig.DayBriefing.Value = false; // session toggle
            _harmony.PatchAll();
            Features.RpcFirewall.Install(_harmony);
            Logger.LogInfo("SimpleSell v0.1.44 loaded. Host-only chat commands armed.");
        }
    }

    /// <summary>
    /// Public C# bridge for companion mods.
    /// </summary>
    public static class SellApi
    {
        public static string[] GearItems()
        {
            // Any failure gives an empty array, never null.
            try { return Core.GearList.All.ToArray(); }
            catch { return new string[0]; }
        }
        public static void NoteDeskBlocked(GrabbableObject obj)
        {
            try { Commands.DeskReturnCommands.NoteBlocked(obj); }
            catch (Exception e) { Plugin.Logger.LogError($"[SellApi.NoteDeskBlocked] {e}"); }
        }
        public static void ForgetPlacement(GrabbableObject obj)
        {
            // Failures here are swallowed without logging.
            try { Core.PlacementTracker.Forget(obj); } catch { }
        }
    }
}
