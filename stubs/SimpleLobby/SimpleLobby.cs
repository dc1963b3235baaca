// Stand-in for the SimpleLobby companion plugin: its plugin (GUID local.simplelobby) and the public
// static API SimpleSell binds by reflection (SimpleLobby.LobbyApi). Its state is set up by the host:
// the whitelisted Steam ids, the commands trusted clients may run, the alternate command prefix,
// its item firewall on or off, and the client whose server RPC the host is handling. Modded traffic
// reported to it is printed ("[simplelobby] client N: <kind>"). The API answers from the live
// plugin only, so with no plugin loaded it answers as if absent.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace SimpleLobby
{
    [BepInPlugin("local.simplelobby", "SimpleLobby", "1.0.0")]
    public class SimpleLobbyPlugin : BaseUnityPlugin
    {
        internal static SimpleLobbyPlugin Instance;

        public readonly HashSet<ulong> Whitelist = new HashSet<ulong>();
        /// <summary>Comma list of the verbs trusted clients may run.</summary>
        public string Commands = "";
        public string AltPrefix = "!";
        public bool ItemFirewall;
        /// <summary>The client whose server RPC is being handled; ulong.MaxValue when none.</summary>
        public ulong RemoteSender = ulong.MaxValue;

        private void Awake() => Instance = this;
    }

    public static class LobbyApi
    {
        private static SimpleLobbyPlugin Lobby => SimpleLobbyPlugin.Instance != null ? SimpleLobbyPlugin.Instance : null;

        public static bool Active => Lobby != null;

        public static bool IsWhitelisted(ulong steamId) => Lobby != null && Lobby.Whitelist.Contains(steamId);

        private static GameNetcodeStuff.PlayerControllerB Player(ulong clientId) => StartOfRound.Instance?.allPlayerScripts
            .FirstOrDefault(p => p != null && p.isPlayerControlled && p.actualClientId == clientId);

        /// <summary>A connected player whose Steam id is whitelisted.</summary>
        public static bool IsTrustedClient(ulong clientId)
        {
            var player = Player(clientId);
            return player != null && IsWhitelisted(player.playerSteamId);
        }

        public static string PlayerName(ulong clientId) => Lobby != null ? Player(clientId)?.playerUsername : null;

        public static bool ItemFirewallActive() => Lobby != null && Lobby.ItemFirewall;

        public static ulong CurrentRemoteSender() => Lobby?.RemoteSender ?? ulong.MaxValue;

        public static void ReportModdedTraffic(ulong clientId, string kind)
        {
            if (Lobby != null) Console.WriteLine($"[simplelobby] client {clientId}: {kind}");
        }

        /// <summary>The text after "/" or the alternate prefix; null when the line is no command.</summary>
        public static string CommandText(string chatMessage)
        {
            if (Lobby == null || string.IsNullOrEmpty(chatMessage)) return null;
            foreach (string prefix in new[] { "/", Lobby.AltPrefix })
                if (!string.IsNullOrEmpty(prefix) && chatMessage.StartsWith(prefix)) return chatMessage.Substring(prefix.Length).Trim();
            return null;
        }

        public static string AltCommandPrefix() => Lobby?.AltPrefix ?? "";

        public static string WhitelistedCommands() => Lobby?.Commands ?? "";

        public static bool IsCommandAllowed(string canonical)
            => WhitelistedCommands().Split(',').Any(c => c.Trim().Equals(canonical, StringComparison.OrdinalIgnoreCase));
    }
}
