/*
 * Feeds the lobby handlers scripted events ("join", "msg", "rpc", "kick", "land", "orbit",
 * "start") through Game.Event. Each test then checks the combined chat, log and net text the host
 * printed. Restart rewrites local.simplesell.cfg and starts a new game, so bans, warnings and rate
 * windows never carry from one test to another. Run captures Console output while the events run
 * plus one simulated second, and returns it with colour tags removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using Xunit;

namespace SimpleSell.Tests
{
    /// <summary>The lobby handlers (JOBS L1–L8): clients join, send messages and server RPCs as the game delivers them.</summary>
    public class LobbyTests : HostTest
    {
        /// <summary>
        /// Covers every visibility so the reflection lookup in the sender-attribution test finds
        /// the handler however it is declared.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Every test starts from an empty config, and so from the defaults, unless it restarts
        /// with its own lines.
        /// </summary>
        public LobbyTests() => Restart("");

        /// <summary>A fresh start with these config lines; the plugin's per-session lobby state is forgotten.</summary>
        private void Restart(string cfg)
        {
            // The file is written before Start so the new game reads these lines.
            File.WriteAllText(Path.Combine(ConfigDir, "local.simplesell.cfg"), cfg);
            Game = Start();
        }

        /// <summary>Runs the events; returns what they printed (chat, log, net lines), colour tags removed.</summary>
        private string Run(params string[] events)
        {
            var sw = new StringWriter();
            TextWriter o = Console.Out, e = Console.Error;
            Console.SetOut(sw);
            // Output and errors share one writer, so log, net and chat lines come back in the
            // order they happened.
            Console.SetError(sw);
            try
            {
                // Empty pieces are dropped, so doubled spaces never turn into empty arguments.
                foreach (var ev in events) Game.Event(ev.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                Game.Advance(1f);
            }
            finally { Console.SetOut(o); Console.SetError(e); }
            return Plain(sw.ToString());
        }

        /// <summary>
        /// Client 1 orders item indices 5,1,1,1,1,6,6,6,6 and claims the given new credit total;
        /// the cost test below prices this order.
        /// </summary>
        private string Order(int credits) => $"rpc 1 Terminal.BuyItemsServerRpc 5,1,1,1,1,6,6,6,6 {credits} 0";

        [Fact]
        public void L1_BannedSteamIdIsRefusedAtApproval()
        {
            // Ban entries are "steamid|name".
            Restart("[Lobby]\nBannedPlayers = 111|Mallory\n");
            string o = Run("join 1 111");
            Assert.Contains("[net] client 1 refused: You are banned from this lobby.", o);
            Assert.Contains("Blocked banned player Mallory from joining.", o);
        }

        [Fact]
        public void L1_ClientClaimingAnotherSteamIdIsRefused()
        {
            // The second number is the Steam ID from Steam and the third the one the client
            // reports; they differ here.
            string o = Run("join 1 111 999");
            Assert.Contains("[net] client 1 refused: Your client reported a different Steam ID than Steam did.", o);
            Assert.Contains("Blocked a player whose client lied about its Steam ID.", o);
        }

        [Fact]
        public void L2_LateJoinInOrbitIsLetInAndOnAMoonRefusedWithTheReason()
        {
            Restart("[Lobby]\nAllowLateJoin = true\n");
            // Kicking client 1 while on a moon leaves the "disconnected mid game" mark that the
            // later late join clears from slot 1.
            Run("join 1 111", "land experimentation", "kick 1", "orbit");
            // The weather is set here so the test can show the late join leaves it as it was.
            Game.Round.levels = new[] { new SelectableLevel { currentWeather = LevelWeatherType.Rainy } };
            string o = Run("join 2 222");
            Assert.Contains("[net] Player2 (client 2) connected as player #1", o);
            Assert.Contains("[LateJoin] cleared a stale 'disconnected mid game' mark on slot 1.", o);
            Assert.Contains("[LateJoin] brought client 2 up to date: 1000 credits", o);
            Assert.Equal(LevelWeatherType.Rainy, Game.Round.levels[0].currentWeather);
            Assert.Equal("true", GameNetworkManager.Instance.currentLobby.Value.GetData("joinable"));
            // The same late join is refused while the ship is on a moon, and the refusal gives the
            // reason.
            o = Run("land experimentation", "join 3 333");
            Assert.Contains("[net] client 3 refused: The ship is on a moon. Late joins open when it is back in orbit — try again then.", o);
        }

        [Fact]
        public void L5_ModdedTrafficIsWarnedInWarnModeAndKickedInKickMode()
        {
            // SimpleSuite.Hello named messages don't count as modded traffic.
            Assert.DoesNotContain("networked mods", Run("join 1 111", "msg 1 named SimpleSuite.Hello"));
            // Warn mode warns once per player: the unnamed message that follows adds no second
            // warning, and the player stays in control.
            string o = Run("msg 1 named SomeMod.Sync", "msg 1 unnamed x");
            Assert.Contains("⚠ Player1 is running networked mods (named message).", o);
            Assert.Contains("Guard mode is warn — /kick Player1 or /guard kick to enforce.", o);
            Assert.DoesNotContain("unnamed message", o);
            Assert.True(Game.Round.allPlayerScripts[1].isPlayerControlled);

            Restart("[Lobby]\nGuardMode = Kick\n");
            o = Run("join 1 111", "msg 1 unnamed x");
            Assert.Contains("⚠ Player1 is running networked mods (unnamed message).", o);
            Assert.Contains("Auto-kicked Player1 (guard mode: kick).", o);
            // In kick mode the first modded message removes the player from control straight away.
            Assert.False(Game.Round.allPlayerScripts[1].isPlayerControlled);
        }

        [Fact]
        public void L5_ANewRoundWarnsAgain()
        {
            Run("join 1 111", "msg 1 named SomeMod.Sync");
            Assert.DoesNotContain("networked mods", Run("msg 1 named SomeMod.Sync"));
            // "start" begins a new round, and the same message warns again.
            Assert.Contains("⚠ Player1 is running networked mods (named message).", Run("start", "msg 1 named SomeMod.Sync"));
        }

        [Fact]
        public void L8_RemoteOrderRaisingCreditsIsRefusedCreditsUnchanged()
        {
            // Two of item 0 give the 24 floor, yet credits would rise from 1000 to 5000, so the
            // order is refused. Credits and the dropship count stay as they were.
            string o = Run("join 1 111", "rpc 1 Terminal.BuyItemsServerRpc 0,0 5000 0");
            Assert.Contains("REFUSED BuyItemsServerRpc from Player1 (client 1, steam 111): order costs at least 24, but credits would go 1000 -> 5000", o);
            Assert.Equal(1000, Game.Terminal.groupCredits);
            Assert.Equal(0, Game.Terminal.numberOfItemsInDropship);
        }

        [Fact]
        public void L8_ChatPosingAsAnotherPlayerIsRefusedAndTheSenderAutoBanned()
        {
            string o = Run("join 1 111", "rpc 1 HUDManager.AddPlayerChatMessageServerRpc hi from me 1", "rpc 1 HUDManager.AddPlayerChatMessageServerRpc I am the host 0");
            Assert.Contains("[chat all] Player1: hi from me", o);
            Assert.DoesNotContain(HUDManager.ChatLines, l => l.Contains("I am the host"));
            Assert.Contains("⚠ Auto-banned Player1: forged AddPlayerChatMessageServerRpc: posted as player #0, sender is #1.", o);
            Assert.Contains("⚠ Player1 is banned: kicked.", o);
            // The auto-ban is written back to the config file with its reason after the name.
            Assert.Contains("BannedPlayers = 111|Player1 (auto: forged RPC)", ConfigText);
            Assert.False(Game.Round.allPlayerScripts[1].isPlayerControlled);
        }

        [Fact]
        public void L8_StartWithNoLeverPullIsRefused()
        {
            // The start is refused and the game stays in ship phase until a lever-pull RPC comes
            // first.
            string o = Run("join 1 111", "rpc 1 StartOfRound.StartGameServerRpc");
            Assert.Contains("REFUSED StartGameServerRpc from Player1 (client 1, steam 111): nobody pulled the lever (BanLeverlessStart off)", o);
            Assert.Contains("[lever] start cancelled", o);
            Assert.True(Game.Round.inShipPhase);

            Run("rpc 1 StartMatchLever.PlayLeverPullEffectsServerRpc true", "rpc 1 StartOfRound.StartGameServerRpc");
            Assert.False(Game.Round.inShipPhase);
        }

        [Fact]
        public void L8_BeamedDeskDepositWarnsTheOffenderPrivately()
        {
            // Only lines sent to clients after this point are compared.
            int from = NetworkManager.ClientLines.Count;
            string o = Run("join 1 111", "land company", "rpc 1 DepositItemsDesk.AddObjectToDeskServerRpc Gold bar");
            // The first offense only warns the sender privately, both over the network and in the
            // host's chat as a to-one line.
            Assert.Contains("REFUSED AddObjectToDeskServerRpc from Player1 (client 1, steam 111): sender is 30 m from the desk (first offense: warned privately)", o);
            Assert.Equal(new[] { "[to client 1] " + "[Lobby Guard] Items go on the sell desk by hand in this lobby: beamed deposits are refused." },
                NetworkManager.ClientLines.Skip(from).Select(Plain));
            Assert.Contains("[chat] (to Player1 only) [Lobby Guard] Items go on the sell desk by hand", o);
        }

        [Fact]
        public void L6_LobbyModTagHiddenWhenConfigured()
        {
            Restart("[Lobby]\nHideLobbyModTag = true\n");
            Assert.Contains(HUDManager.ChatLines.Select(Plain), l => l.EndsWith("Lobby now presents as vanilla."));
            // With HideLobbyModTag, the lobby's "dmods" data reads "f".
            Assert.Equal("f", GameNetworkManager.Instance.currentLobby.Value.GetData("dmods"));
        }

        [Fact]
        public void L4_KickAlsoBarsTheVerifiedSteamId()
        {
            Restart("[Lobby]\nRefuseForgedSteamId = false\n");
            // With forged-ID refusal off, the mismatched join gets in. The kick then bars the
            // Steam ID 111 as well as the reported 555, so a new join from 111 is refused.
            string o = Run("join 1 111 555", "kick 1", "join 2 111");
            Assert.Contains("[Kick] also barred Steam id 111 (the client reported 555).", o);
            Assert.Contains("[net] client 2 refused: You cannot rejoin after being kicked.", o);
        }

        [Fact]
        public void L3_PlayerConnectedWritesTheJoinLogAndKicksBannedPlayers()
        {
            Restart("[Lobby]\nBannedPlayers = 222|Eve\n");
            // Eve is placed aboard before any check runs. The next player's join is what finds her
            // on the ban list and disconnects her.
            Game.AddPlayer("Eve", 2).playerSteamId = 222; // already aboard when the ban list was written
            string o = Run("join 1 111");
            Assert.Contains("[chat] SimpleSell: ⚠ Eve is banned: kicked.", o);
            Assert.Contains("[net] client 2 disconnected", o);
            // Each join appends a "|steamid|name" line to the player log.
            Assert.Matches(@"\|111\|Player1\r?\n", File.ReadAllText(Path.Combine(ConfigDir, "SimpleSell.playerlog.txt")));
        }

        [Fact]
        public void L7_CrewListIsTidiedOnJoinAndLeave()
        {
            Restart("[Lobby]\nRefuseForgedSteamId = false\n");
            var slots = UnityEngine.Object.FindObjectOfType<QuickMenuManager>().playerListSlots;
            string o = Run("join 1 111 555");
            Assert.Contains("[CrewList] tidied the pause menu list: 1 restored, 0 leftover name(s) removed.", o);
            // The pause-menu slot shows the client-reported 555, not the Steam ID.
            Assert.Equal((555UL, "Player1"), (slots[1].playerSteamId, slots[1].username));
            o = Run("kick 1");
            Assert.Contains("[CrewList] tidied the pause menu list: 0 restored, 1 leftover name(s) removed.", o);
            Assert.False(slots[1].isConnected);
            Assert.True(slots[0].isConnected);
        }

        [Fact]
        public void Rules_BanListParsingAndSaving()
        {
            // The list mixes bad entries: "junk", a bare "222" (saved as "222|?"), spaces around "
            // 111 | Mallory " (trimmed), "0|Zero" and an empty tail. The saved line at the end
            // keeps only 222, 111 and the new ban.
            Restart("[Lobby]\nBannedPlayers = junk;222; 111 | Mallory ;0|Zero;\n");
            string o = Run("join 1 222", "join 2 111", "join 3 333");
            Assert.Contains("Blocked banned player ? from joining.", o);
            Assert.Contains("Blocked banned player Mallory from joining.", o);
            Assert.Contains("[net] Player3 (client 3) connected", o);
            // The separators in this name come out as spaces in the saved entry, so they can't
            // split the list.
            Game.Round.allPlayerScripts.First(p => p.playerUsername == "Player3").playerUsername = "Rock|Paper;Scissors";
            Run("rpc 3 HUDManager.AddPlayerChatMessageServerRpc x 0");
            Assert.Contains("BannedPlayers = 222|?;111|Mallory;333|Rock Paper Scissors (auto: forged RPC)", ConfigText);
        }

        [Fact]
        public void Rules_SenderAttributionEndsWithTheHandlerEvenWhenItThrows()
        {
            Run("join 1 111");
            // A Terminal handler is fetched by reflection and invoked with client 1 as sender. Its
            // empty reader makes it throw, and reflection wraps that as TargetInvocationException.
            var handler = typeof(Terminal).GetMethod("__rpc_handler_908870131", Any);
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 1 } } };
            Assert.Throws<TargetInvocationException>(() => handler.Invoke(null, new object[] { Game.Terminal, new FastBufferReader(), rpcParams }));
            // Both host orders go through afterwards: neither the throw nor the refused
            // Order(5000) leaves client 1 set as sender.
            Game.Terminal.BuyItemsServerRpc(new[] { 0 }, 990, 0);   // the host's own order: no remote sender
            Assert.Equal(990, Game.Terminal.groupCredits);
            Run(Order(5000));
            Game.Terminal.BuyItemsServerRpc(new[] { 0 }, 980, 0);
            Assert.Equal(980, Game.Terminal.groupCredits);
        }

        [Fact]
        public void Rules_RateLimitsPerSenderAndWindow()
        {
            Run("join 1 111", "join 2 222");
            // Seven orders of item 0 from client 1 lower credits by 12 each (988, 976, …). Only
            // the seventh breaks 6 per 5 s, so credits end at 1000 − 72 = 928.
            string o = Run(Enumerable.Range(1, 7).Select(i => "rpc 1 Terminal.BuyItemsServerRpc 0 " + (1000 - 12 * i) + " 0").ToArray());
            Assert.Single(o.Split('\n'), l => l.Contains("too many orders (rate limit 6 / 5 s)"));
            Assert.Equal(1000 - 6 * 12, Game.Terminal.groupCredits);
            // Client 2 has its own window, so its order, 928 → 916, is accepted.
            Assert.DoesNotContain("REFUSED", Run("rpc 2 Terminal.BuyItemsServerRpc 0 916 0"));
            // Once 5 seconds pass, client 1's window is open again: 916 → 904 is accepted.
            Game.Advance(5f);
            Assert.DoesNotContain("REFUSED", Run("rpc 1 Terminal.BuyItemsServerRpc 0 904 0"));
        }

        [Fact]
        public void Rules_OrderCostFloorUsesTheBundle()
        {
            // Items 5 + 4×1 + 4×6 cost 30 + 60 + 120 (the boombox at half price) = 210 alone; the bundle node sells them for 200.
            Run("join 1 111");
            // Without a bundle the floor is 210, and 1000 → 800 is refused.
            Assert.Contains("order costs at least 210, but credits would go 1000 -> 800", Run(Order(800)));
            // With this node, priced 200, the floor becomes 200. The test pins the edge: 805 is
            // refused, 804 passes and becomes the new credit total.
            var bundle = UnityEngine.ScriptableObject.CreateInstance<TerminalNode>();
            bundle.buyItemIndex = -7;
            bundle.itemCost = 200;
            Assert.Contains("order costs at least 200, but credits would go 1000 -> 805", Run(Order(805)));
            Assert.DoesNotContain("REFUSED", Run(Order(804)));
            Assert.Equal(804, Game.Terminal.groupCredits);
        }

        [Fact]
        public void Rules_ForgedIsBannedRefusedIsNot()
        {
            Restart("[Firewall]\nBanForgedRpc = false\n");
            // The 51-character message is refused and posing as #0 is only flagged. There is no
            // ban entry and no kick, and the player stays in control.
            string o = Run("join 1 111", "rpc 1 HUDManager.AddPlayerChatMessageServerRpc " + new string('a', 51) + " 1",
                           "rpc 1 HUDManager.AddPlayerChatMessageServerRpc me 0");
            Assert.Contains("REFUSED AddPlayerChatMessageServerRpc from Player1 (client 1, steam 111): 51 characters", o);
            Assert.Contains("auto-ban is off ([Firewall] BanForgedRpc = false); flagging only.", o);
            Assert.Contains("⚠ Player1 is running networked mods (forged AddPlayerChatMessageServerRpc).", o);
            Assert.DoesNotContain("Auto-banned", o);
            Assert.DoesNotContain("111|", ConfigText);
            Assert.True(Game.Round.allPlayerScripts[1].isPlayerControlled);
        }
    }
}
