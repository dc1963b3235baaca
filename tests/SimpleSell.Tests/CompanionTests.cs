/*
 * Checks how the plugin shares work with its companion plugins by driving a simulated host game
 * through HostTest. Each test loads companions with Game.Load and config words such as trust and
 * allow. It then sends chat as the host (Say) or as a client slot (Client) and compares the plain
 * chat lines that come back. Tests that compare with and without a companion reassign Game from
 * Start() in between, so the second half begins from a fresh game.
 */
using System.Linq;
using Host;
using Xunit;

namespace SimpleSell.Tests
{
    /// <summary>Companion plugins (SimpleLobby, SimpleHQ, SimpleBuy), trusted clients and host long chat.</summary>
    public class CompanionTests : HostTest
    {
        /// <summary>A client's chat line reaches the host; returns the chat lines it produced.</summary>
        private string[] Client(int slot, string text)
        {
            // HUDManager.ChatLines is static and only grows, so the count taken here makes
            // ChatSince return just this command's output.
            int from = HUDManager.ChatLines.Count;
            Game.Client(slot, text);
            // One simulated second lets the host handle the client's line before the chat is read
            // back.
            Game.Advance(1f);
            return Game.ChatSince(from).Select(Plain).ToArray();
        }

        [Fact]
        public void K1_VerbNotWhitelistedIsRefused()
        {
            // trust=1 marks client slot 1 and allow=stock limits it to /stock, so /merge is
            // refused, and the refusal goes to everyone (chat all).
            Game.Load("simplelobby", "trust=1", "allow=stock");
            Assert.Equal(new[] { "[chat all] SimpleSell: 'merge' is host-only." }, Client(1, "/merge"));
        }

        [Fact]
        public void K1_ClientsHelpSellListsWhatItMayRun()
        {
            Game.Load("simplelobby", "trust=1", "allow=stock, sell");
            // The verbs are listed in allow order, and the space after the comma in the config
            // value is tolerated.
            Assert.Equal(new[] { "[chat all] SimpleSell: SimpleSell, for you: /stock, /sell (or ! if / doesn't work)" }, Client(1, "!help sell"));
        }

        [Fact]
        public void C21_LobbyVerbsMovedWithoutSimpleLobbyAndLeftToIt()
        {
            // Without SimpleLobby the host's /kick gets a private hint, and a client's /stock is
            // only ordinary chat because nothing relays it.
            Assert.Equal(new[] { "[chat] SimpleSell: /kick moved to the SimpleLobby plugin (SimpleSell 0.1.40). Install SimpleLobby to use it." }, Say("/kick Client1"));
            Assert.Equal(new[] { "[chat all] Client1: /stock" }, Client(1, "/stock"));

            Game = Start();
            Game.Load("simplelobby", "trust=1", "allow=stock");
            // Once SimpleLobby is loaded, SimpleSell stops answering /kick and the line is posted
            // as plain host chat.
            Assert.Equal(new[] { "[chat all] Host: /kick Client1" }, Say("/kick Client1"));
        }

        [Fact]
        public void C23_BuyAndCreditsLeftToSimpleBuy()
        {
            Game.Load("simplebuy");
            Assert.Equal(new[] { "[chat all] Host: /buy shovel" }, Say("/buy shovel"));
            Assert.Equal(new[] { "[chat all] Host: /credits" }, Say("/credits"));
        }

        [Fact]
        public void C23_SellBankLeftToSimpleHQAndHintedWithout()
        {
            // Without SimpleHQ the bank sale gets a hint; with it loaded, SimpleSell stays silent
            // on the same command.
            Assert.Equal(new[] { "[chat] SimpleSell: Selling from the bank needs the SimpleHQ mod." }, Say("/sell bank"));
            Game = Start();
            Game.Load("simplehq", "bank=350");
            Assert.Empty(Say("/sell bank"));
        }

        [Fact]
        public void C8_StockCountsTheBank()
        {
            Game.Load("simplehq", "bank=350");
            // The total adds every source: 208 ship + 0 cruiser + 350 bank = 558.
            Assert.Equal(new[] { "[chat] SimpleSell: Ship: $208  |  Cruiser: $0  |  Bank: $350  |  Total: $558  |  Quota left: $130" }, Say("/stock"));
        }

        [Fact]
        public void A2_WhitelistInfoAsksSimpleLobby()
        {
            Assert.False(WhitelistInfo.IsWhitelisted(Game.Player(1).playerSteamId));
            Game = Start();
            Game.Load("simplelobby", "trust=1");
            // With trust=1, client slot 1 counts as whitelisted, but the host never does, even
            // with SimpleLobby loaded.
            Assert.True(WhitelistInfo.IsWhitelisted(Game.Player(1).playerSteamId));
            Assert.False(WhitelistInfo.IsWhitelisted(Game.HostPlayer.playerSteamId));
        }

        [Fact]
        public void C24_HostLongLineSentWholeAndBoxLimitRaisedOnlyForHost()
        {
            // 15 characters × 8 = 120, well past the 50-character box a non-host keeps below.
            string line = string.Concat(Enumerable.Repeat("long host chat ", 8));
            Assert.Equal(120, line.Length);
            var said = Say(line);
            Assert.Equal("[chat all] Host: " + line, said[0]);
            Assert.Contains("Only you see that", said[1]);

            Game.Hud.EnableChat_performed();
            // Opening the chat box gives the host a 200-character limit; after IsHost is cleared,
            // the same call gives 50.
            Assert.Equal(200, Game.Hud.chatTextField.characterLimit);
            Game.Net.IsHost = false;
            Game.Hud.EnableChat_performed();
            Assert.Equal(50, Game.Hud.chatTextField.characterLimit);
        }

        [Fact]
        public void K1_RelayedRepliesGoToEveryoneOnlyForTrustedClientsAndOnlyDuringTheCommand()
        {
            Game.Load("simplelobby", "trust=1", "allow=stock");
            // Only client slot 1's relayed reply goes to everyone. The host's own /stock reply
            // stays private, client 2 is not covered by trust=1, and a command not at the start of
            // the line is just chat.
            Assert.StartsWith("[chat all] SimpleSell: Ship:", Client(1, "/stock").Single());
            Assert.StartsWith("[chat] SimpleSell: Ship:", Say("/stock").Single());
            Assert.Equal(new[] { "[chat all] Client2: /stock" }, Client(2, "/stock"));
            Assert.Equal(new[] { "[chat all] Client1: hello /stock" }, Client(1, "hello /stock"));
        }

        [Fact]
        public void HostOnlyRefusalsForRelayedCommands()
        {
            Game.Load("simplelobby", "trust=1", "allow=sell,fastbuy,organize");
            // Even with sell and fastbuy allowed, some sub-actions stay host-only. /help organize
            // and /kick get no SimpleSell reply at all.
            Assert.Equal(new[] { "[chat all] SimpleSell: Exclusion management is host-only." }, Client(1, "/sell exclude gold bar"));
            Assert.Equal(new[] { "[chat all] SimpleSell: FastBuy is host-only." }, Client(1, "/fastbuy on"));
            Assert.Equal(new[] { "[chat all] Client1: /help organize" }, Client(1, "/help organize"));
            Assert.Equal(new[] { "[chat all] Client1: /kick Host" }, Client(1, "/kick Host"));
        }

        [Fact]
        public void BankHandOffGoesByWholeWord()
        {
            Game.Load("simplehq", "bank=350");
            Game.Load("simplelobby", "trust=1", "allow=stock");
            // The bank word is matched case-insensitively and as a whole word. "bankart" is
            // therefore treated as a normal sell and gets the no-desk reply. A client's /sell bank
            // is plain chat because only stock is allowed.
            Assert.Empty(Say("/s BANK 3"));
            Assert.Equal(new[] { "[chat] SimpleSell: No sell desk here — land at the Company first." }, Say("/s bankart"));
            Assert.Equal(new[] { "[chat all] Client1: /sell bank" }, Client(1, "/sell bank"));
        }
    }
}
