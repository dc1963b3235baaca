/*
 * Drives the SimpleSell chat commands through the simulated host and checks the exact replies,
 * credits and terminal state they leave. Each test starts with 1000 credits (see C19_Credits) and
 * sends lines through Say or Reply. Event and Game.Advance move dropship events and time along.
 * Assigning Start() to Game stands for a restart, so whatever survives it must come from files
 * under ConfigDir. The sums below rest on these prices: Shovel 30, Flashlight 15, Walkie-talkie
 * 12, Pro-flashlight 25, Extension ladder 60, Zap gun 400, Company Cruiser 370.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace SimpleSell.Tests
{
    public class BuyTests : HostTest
    {
        /// <summary>The chat replies to the host's line, one per row, without the "[chat] SimpleSell: " lead.</summary>
        private string Reply(string line) => string.Join("\n", Say(line).Select(l => l.Replace("[chat] SimpleSell: ", "")));

        /// <summary>
        /// Splits the words on single spaces for Game.Event, then lets simulated time run, one
        /// second by default, so the plugin can react before the next assertion.
        /// </summary>
        private void Event(string words, float seconds = 1f)
        {
            Game.Event(words.Split(' '));
            Game.Advance(seconds);
        }

        /// <summary>
        /// Counts only shovels that are parented to the elevator and flagged as in the ship room,
        /// which are the ones FastBuy is expected to place.
        /// </summary>
        private int ShovelsOnShipFloor => Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .Count(o => o.itemProperties.itemName == "Shovel" && o.transform.parent == Game.Round.elevatorTransform && o.isInShipRoom);

        [Fact]
        public void C18_BuyAtTheCompanyChargesAndQueuesTheOrder()
        {
            // Before Game.Land the ship is not at the Company, so the order is refused and nothing
            // is charged: the next order still leaves 940.
            Assert.Equal("Shovel can only be ordered at the Company. Route there and try again.", Reply("/buy shovel 2"));
            Game.Land("company", 0.8f);
            // 2 × 30 = 60, so 1000 − 60 = 940; shovel is store index 2, hence the two entries of 2
            // in the terminal's order list.
            Assert.Equal("Ordered Shovel x2 for 60 credits. 940 left. Reorder: /buy ORD-RY9C-6G", Reply("/buy shovel 2"));
            Assert.Equal(new[] { 2, 2 }, Game.Terminal.orderedItemsFromTerminal);
            Assert.Equal(2, Game.Terminal.numberOfItemsInDropship);
            Assert.Equal("Ordered Stun grenade x2, Weed killer x2, Belt bag x4 for 290 credits. 650 left. Reorder: /buy ORD-J8SF-V4KV-2HPR",
                Reply("/buy 2 stun 2 weed 4 belt"));
            // Two jetpacks cost 1800 against the 650 left after the 290 order, so the whole order
            // is refused.
            Assert.Equal("That order costs 1800 — you have 650. Buy nothing.", Reply("/buy 2 jetpack"));
            string list = Reply("/buy list");
            Assert.StartsWith("Walkie-talkie 12 · Flashlight 15 ·", list);
            Assert.Contains("Boombox 30 (-50%)", list);
            // The list ends with the current credits, and a favourites line while none is saved.
            Assert.EndsWith("650 credits.\nFavourites: none yet. /buy save <name> after an order.", list);
            Assert.StartsWith("Buy (Company): /buy <item> [qty]", Reply("/buy help"));
        }

        [Fact]
        public void C18_LargeOrderWaitsForConfirmOrCancel()
        {
            Game.Land("company", 0.8f);
            // 2 × 400 = 800 is held back for a confirmation, while the 290 order above went
            // straight through; cancelling leaves credits at 1000.
            Assert.Equal("Zap gun x2 = 800 credits (1000 available). /buy confirm to order, /buy cancel to drop it.", Reply("/buy 2 zap"));
            Assert.Equal("Order cancelled.", Reply("/buy cancel"));
            Assert.Equal("Nothing waiting for confirmation.", Reply("/buy confirm"));
            Assert.Equal(1000, Game.Terminal.groupCredits);
            Reply("/buy 2 zap");
            // Confirming charges the held order, 1000 − 800 = 200, and clears it, so a second
            // confirm finds nothing.
            Assert.StartsWith("Ordered Zap gun x2 for 800 credits. 200 left.", Reply("/buy confirm"));
            Assert.Equal("Nothing waiting for confirmation.", Reply("/buy confirm"));
        }

        [Fact]
        public void C18_ThirtyItemsGoInBatchesOfTwelveEachChargedWhenSent()
        {
            Game.Land("company", 0.8f);
            Reply("/buy 2 zap"); // waits for /buy confirm
            // 30 flashlights at 15 = 450, split 12 + 12 + 6; the pending zap order from the line
            // above is never charged, since credits go 1000 → 820 → 640 → 550.
            var start = Say("/buy 30 flashlight");
            Assert.Contains("Big order: Flashlight x30 = 30 items, 450 credits. Sending in 3 batches of up to 12;", start[0]);
            Assert.EndsWith("Batch 1/3 sent (12 items: Flashlight x12) for 180 credits. 820 left.", start[1]);
            // While batches are still queued, new orders and the pending /buy confirm are both
            // refused with the same progress line.
            Assert.StartsWith("A batched order is still being delivered (1/3 batches sent, 18 item(s) still queued)", Reply("/buy shovel"));
            Assert.StartsWith("A batched order is still being delivered (1/3 batches sent, 18 item(s) still queued)", Reply("/buy confirm"));
            Event("dropship land");
            Assert.Equal(820, Game.Terminal.groupCredits); // the next batch waits until this one is opened
            // Only chat lines added after this count are checked below, so the earlier batch
            // messages cannot satisfy the assertions.
            int from = HUDManager.ChatLines.Count;
            Event("dropship open", 3f);
            Assert.Equal(640, Game.Terminal.groupCredits);
            Assert.InRange(Game.Dropship.shipTimer, 25f, 26.5f); // sent off early, its timer counting on from 25 s: back sooner for the next batch
            Event("dropship land");
            Event("dropship open", 3f);
            Event("dropship land");
            Event("dropship open", 3f);
            var said = Game.ChatSince(from).Select(Plain).ToList();
            Assert.Contains(said, l => l.EndsWith("Batch 2/3 sent (12 items: Flashlight x12) for 180 credits. 640 left."));
            Assert.Contains(said, l => l.EndsWith("Batch 3/3 sent (6 items: Flashlight x6) for 90 credits. 550 left."));
            // The batched order gets its own reorder code, and the completion line is the last
            // thing said.
            Assert.EndsWith("Batched order complete: Flashlight x30 for 450 credits. Reorder: /buy ORD-350Y-VB0", said.Last());
            Assert.Equal(550, Game.Terminal.groupCredits);
        }

        [Fact]
        public void C18_OrderCodeReordersAndFavouritesAreKeptAcrossARestart()
        {
            Game.Land("company", 0.8f);
            Reply("/buy shovel 2");
            // Replaying the code from an earlier reply repeats Shovel x2 at 30 each: 940 − 60 =
            // 880.
            Assert.Equal("Ordered Shovel x2 for 60 credits. 880 left. Reorder: /buy ORD-RY9C-6G", Reply("/buy ORD-RY9C-6G"));
            Assert.Equal("Saved favourite 'kit' = Shovel x2 (ORD-RY9C-6G). Reorder: /buy kit", Reply("/buy save kit"));
            Assert.StartsWith("Ordered Shovel x2 for 60 credits. 820 left.", Reply("/buy kit"));
            Assert.Equal("Favourites: kit ORD-RY9C-6G", Reply("/buy favs"));

            Game = Start();
            // FileShare.None keeps the plugin from opening the favourites file while this block
            // runs; the lock ends with the using block.
            using (new System.IO.FileStream(System.IO.Path.Combine(ConfigDir, "SimpleSell.favorites.txt"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                Assert.Equal("Favourites: none yet. /buy save <name> after an order.", Reply("/buy favs")); // the file can't be read once
            // With the lock gone the favourite is back, so a failed read has not been kept as an
            // empty list or written over the file.
            Assert.Equal("Favourites: kit ORD-RY9C-6G", Reply("/buy favs"));
            Assert.Equal("Deleted favourite 'kit'.", Reply("/buy delete kit"));
            Assert.Equal("Favourites: none yet. /buy save <name> after an order.", Reply("/buy favs"));
            Assert.Equal("No favourite called 'kit'. /buy favs lists them.", Reply("/buy delete kit"));
        }

        [Fact]
        public void C19_Credits()
        {
            Assert.Equal("1000 credits.", Reply("/credits"));
        }

        [Fact]
        public void C20_FastBuySwitchIsSavedAcrossARestart()
        {
            Assert.StartsWith("FastBuy is OFF (saved).", Reply("/fastbuy"));
            Assert.StartsWith("FastBuy ON — paid items bought in orbit or at the Company appear on the ship floor", Reply("/fastbuy on"));
            // The switch is written to the config text as FastBuy = true, which is what lets it
            // survive the restart below.
            Assert.Contains("FastBuy = true", ConfigText);
            // An argument other than on or off gets the usage line, and the saved value is left as
            // it was.
            Assert.Equal("Usage: /ss fastbuy on|off  or  /fastbuy on|off", Reply("/ss fastbuy maybe"));
            Game = Start();
            Assert.StartsWith("FastBuy is ON (saved).", Reply("/ss fastbuy"));
            Assert.StartsWith("FastBuy OFF", Reply("/ss fastbuy off"));
        }

        [Fact]
        public void E4_DropshipDeliversAndLeavesSoonAfterItsDoorsOpenAtTheCompany()
        {
            Game.Land("company", 0.8f);
            Reply("/buy shovel 2");
            Event("dropship land");
            Assert.Empty(Game.Terminal.orderedItemsFromTerminal);
            Event("dropship open", 1f);
            Assert.Equal(2, Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
                .Count(o => o.itemProperties.itemName == "Shovel" && o.transform.position.x >= 20f));
            Assert.True(Game.Dropship.shipLanded); // the configured 2 s have not passed yet
            // One second passed in Event and 1.5 more here, 2.5 s in total, which is past the
            // configured 2 s.
            Game.Advance(1.5f);
            Assert.False(Game.Dropship.shipLanded);
            // A zero timer sets this normal departure apart from the early send-off in the batch
            // test.
            Assert.Equal(0f, Game.Dropship.shipTimer); // no batch waiting: the normal return

            Game.Orbit();
            Game.Land("experimentation");
            Game.TerminalBuy("shovel", 1);
            Event("dropship land");
            Event("dropship open", 5f);
            Assert.True(Game.Dropship.shipLanded); // away from the Company it stays
        }

        [Fact]
        public void E5_FastBuyInOrbitPutsTheItemsOnTheShipFloorChargedOnce()
        {
            Reply("/fastbuy on");
            Game.TerminalBuy("shovel", 2);
            Assert.Equal(2, ShovelsOnShipFloor);
            Assert.Equal(940, Game.Terminal.groupCredits);
            Assert.Empty(Game.Terminal.orderedItemsFromTerminal);
            Assert.Equal(0, Game.Terminal.numberOfItemsInDropship);
            // Item index 2 is a shovel and 910 = 940 − 30, so the host keeps that credit value and
            // places one more shovel instead of queueing it.
            Game.Terminal.BuyItemsServerRpc(new[] { 2 }, 910, 1); // a client's terminal order reaching the host
            Assert.Equal(3, ShovelsOnShipFloor);
            Assert.Equal(910, Game.Terminal.groupCredits);
            Assert.Empty(Game.Terminal.orderedItemsFromTerminal);
        }

        [Fact]
        public void FastBuyRedirectsOnlyWhenOnAndInOrbitOrAtTheCompany()
        {
            Game.TerminalBuy("shovel", 1); // off: the dropship brings it
            Assert.Equal(new[] { 2 }, Game.Terminal.orderedItemsFromTerminal);
            Reply("/fastbuy on");
            Game.Land("experimentation");
            // FastBuy is on but the ship is on another moon, so the order still goes into the
            // dropship queue.
            Game.TerminalBuy("shovel", 1); // on another moon: the dropship too
            Assert.Equal(new[] { 2, 2 }, Game.Terminal.orderedItemsFromTerminal);
            Assert.Equal(0, ShovelsOnShipFloor);
            Game.Orbit();
            Game.Land("company", 0.8f);
            Assert.StartsWith("Ordered Shovel x1 for 30 credits. 910 left.", Reply("/buy shovel"));
            // Credits: 1000 − 30 − 30 − 30 = 910. The two earlier dropship shovels stay queued and
            // are not moved to the floor.
            Assert.Equal(1, ShovelsOnShipFloor); // at the Company, only the new one goes to the floor
            Assert.Equal(new[] { 2, 2 }, Game.Terminal.orderedItemsFromTerminal);
            Assert.Equal(2, Game.Terminal.numberOfItemsInDropship);
        }

        [Fact]
        public void NameResolutionTiers()
        {
            Game.Land("company", 0.8f);
            Assert.StartsWith("Ordered Flashlight x1", Reply("/buy flashlight")); // exact beats Pro-flashlight's substring
            Assert.StartsWith("Ordered Flashlight x1", Reply("/buy FLASH"));      // prefix beats substring
            Assert.StartsWith("Ordered Pro-flashlight x1", Reply("/buy pro"));
            Assert.StartsWith("Ordered Extension ladder x2", Reply("/buy 2 extension ladder")); // longest run of words
            Assert.Equal("'light' is ambiguous: Flashlight, Pro-flashlight", Reply("/buy light"));
            Assert.Equal("No store item matches 'lasergun'. Buy nothing. /buy list shows what's available.", Reply("/buy lasergun"));
            Assert.Equal("No store item matches 'lasergun'. Buy nothing. /buy list shows what's available.", Reply("/buy shovel lasergun"));
            // 15 + 15 + 25 + 120 for the four orders that succeeded. Ambiguous and unknown names
            // charge nothing, and one bad name refuses the whole order, shovel included.
            Assert.Equal(1000 - 15 - 15 - 25 - 120, Game.Terminal.groupCredits);
        }

        [Fact]
        public void QuantityForms()
        {
            Game.Land("company", 0.8f);
            Assert.StartsWith("Ordered Flashlight x2 for 30", Reply("/buy 2x flash"));
            // 2 × 30 + 15 = 75; a quantity written after an item belongs to that item.
            Assert.StartsWith("Ordered Shovel x2, Flashlight x1 for 75", Reply("/buy shovel x2 flash"));
            Assert.StartsWith("Ordered Walkie-talkie x3 for 36", Reply("/buy X3 walkie"));
            Assert.StartsWith("Ordered Stun grenade x1, Weed killer x2 for 80", Reply("/buy stun 2 weed")); // a middle number starts the next item
            Assert.Equal("Quantity must be at least 1.", Reply("/buy shovel 0"));
            Assert.Equal("Quantity 5 with no item after it.", Reply("/buy 5"));
            // With batching on, the cap is 60 per item; with batching off it is 12, as shown in
            // the cruiser test.
            Assert.Equal("Quantity capped at 60 per item (asked for 61 Shovel).", Reply("/buy 61 shovel"));
        }

        [Fact]
        public void BatchSlicingFollowsTheOrderAndStopsWhenCreditsRunOutOrTheShipLeaves()
        {
            Game.Land("company", 0.8f);
            // The first batch fills 12 slots in order: 10 shovels (300) and then 2 flashlights
            // (30), so 330 is charged and 1000 − 330 = 670.
            Assert.EndsWith("Batch 1/2 sent (12 items: Shovel x10, Flashlight x2) for 330 credits. 670 left.", Say("/buy 10 shovel 10 flashlight")[1]);
            Event("dropship land");
            Game.Terminal.groupCredits = 100; // spent elsewhere meanwhile
            int from = HUDManager.ChatLines.Count;
            Event("dropship open");
            // The remaining 8 flashlights cost 8 × 15 = 120, which is more than the 100 credits
            // left, so they are dropped uncharged.
            Assert.EndsWith("Batched order stopped: out of money — Flashlight x8 costs 120, only 100 credits left. 8 item(s) not ordered (not charged). 1 batch(es) already sent (330 credits).",
                Plain(Game.ChatSince(from).Single()));
            // The favourite records what was actually sent, Shovel x10 and Flashlight x2, not the
            // full request.
            Assert.StartsWith("Saved favourite 'part' = Shovel x10, Flashlight x2 (ORD-", Reply("/buy save part"));

            Game.Terminal.groupCredits = 1000;
            Game.Terminal.numberOfItemsInDropship = 9; // three slots left: the first batch takes three
            // 12 − 9 = 3 free slots, so the 20 walkies split 3 + 12 + 5; the first batch costs 3 ×
            // 12 = 36.
            Assert.EndsWith("Batch 1/3 sent (3 items: Walkie-talkie x3) for 36 credits. 964 left.", Say("/buy 20 walkie")[1]);
            from = HUDManager.ChatLines.Count;
            // Leaving for orbit stops the batch at the next check, and the 17 walkies not yet sent
            // are not charged.
            Game.Orbit();
            Game.Advance(1f);
            Assert.EndsWith("Batched order stopped: the ship isn't landed at the Company. 17 item(s) not ordered (not charged). 1 batch(es) already sent (36 credits).",
                Plain(Game.ChatSince(from).Single()));
        }

        [Fact]
        public void CruiserRulesAndAFullDropshipRefuseTheOrder()
        {
            Game.Land("company", 0.8f);
            Reply("/buy shovel");
            // Ordering the cruiser is refused while the dropship still holds the one shovel
            // ordered just before.
            Assert.Equal("The dropship still has 1 item(s) to deliver; order the cruiser after they arrive.", Reply("/buy cruiser"));
            Assert.Equal("Order the cruiser alone: /buy cruiser. It can't share a dropship with other items.", Reply("/buy cruiser shovel"));
            Event("dropship land");
            // Landing the dropship empties its queue. The quantity 2 is ignored for the cruiser:
            // 1000 − 30 − 370 = 600.
            Assert.StartsWith("Ordered Company Cruiser x1 for 370 credits. 600 left.", Reply("/buy cruiser 2")); // always one
            Assert.Equal("A cruiser is already waiting in the dropship.", Reply("/buy cruiser"));
            Assert.Equal("A cruiser is waiting in the dropship — order other items after it arrives.", Reply("/buy shovel"));

            // Rewrites the saved config with batching off before the restart, so the next Start
            // reads it.
            System.IO.File.WriteAllText(System.IO.Path.Combine(ConfigDir, "local.simplesell.cfg"), ConfigText.Replace("BatchLargeOrders = true", "BatchLargeOrders = false"));
            Game = Start();
            Game.Land("company", 0.8f);
            Game.Terminal.numberOfItemsInDropship = 4;
            // With batching off the vanilla cap of 12 applies: 12 − 4 = 8 free slots against 5 + 4
            // = 9 items asked for.
            Assert.Equal("Dropship can only take 8 more item(s) (asked for 9; vanilla cap is 12, 4 already on the way). Buy nothing.", Reply("/buy 5 walkie 4 flash"));
            Assert.Equal("Quantity capped at 12 per item (asked for 13 Walkie-talkie).", Reply("/buy 13 walkie"));
        }

        [Fact]
        public void OrderCodesDecodeOrRefuse()
        {
            Game.Land("company", 0.8f);
            Assert.StartsWith("Ordered Stun grenade x2, Weed killer x2, Belt bag x4", Reply("/buy ordj8sfv4kv2hpr")); // case, dashes optional
            // This code starts the 30-flashlight batched order from the batch test, and the
            // following cancel stops it.
            Assert.StartsWith("Big order: Flashlight x30 = 30 items", Reply("/buy ORD-350Y-VB0")); // over 15 of one item: the longer form
            Assert.StartsWith("Batched order stopped: Cancelled by /buy cancel.", Reply("/buy cancel"));
            // This code differs from the valid ORD-RY9C-6G only in its last character and is
            // caught as a checksum failure; the next code is two characters too long and fails on
            // length instead.
            Assert.Equal("Order code 'ORD-RY9C-6H' is not valid (checksum failed — typo?).", Reply("/buy ORD-RY9C-6H"));
            Assert.Equal("Order code 'ORD-RY9C-6GGG' has the wrong length — check for a missing or extra character.", Reply("/buy ORD-RY9C-6GGG"));
        }

        [Fact]
        public void FavouriteNameRules()
        {
            Game.Land("company", 0.8f);
            Assert.Equal("No order to save yet — place an order first, then /buy save <name>.", Reply("/buy save kit"));
            Reply("/buy shovel");
            Assert.Equal("Usage: /buy save <name> (one word: letters, digits, - or _).", Reply("/buy save my kit"));
            Assert.Equal("Favourite names are one word, up to 24 letters, digits, - or _.", Reply("/buy save kit!"));
            Assert.Equal("'list' is a /buy command word — pick another name.", Reply("/buy save list"));
            Assert.Equal("'2x' looks like a quantity — pick another name.", Reply("/buy save 2x"));
            // Names starting with ord are refused because they could be mistaken for order codes.
            Assert.Equal("'order1' could be read as an order code (names can't start with 'ord').", Reply("/buy save order1"));
            Assert.Equal("'shovel' clashes with the store item Shovel — pick another name.", Reply("/buy save shovel"));
            Assert.StartsWith("'light' clashes with store items ('light' is ambiguous", Reply("/buy save light"));
            // Names are stored in lower case, so saving kit after KIT updates the same favourite.
            Assert.StartsWith("Saved favourite 'kit'", Reply("/buy save KIT"));
            Assert.StartsWith("Updated favourite 'kit'", Reply("/buy save kit"));
        }
    }
}
