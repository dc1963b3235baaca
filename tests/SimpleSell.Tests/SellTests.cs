/*
 * Drives the /sell and /return chat commands against the host scene at the Company desk. Each test
 * checks the chat replies and the resulting game state: credits, quota, counter contents, and
 * whether items sit under the ship's elevator. A test lands at a given rate, optionally adds
 * scrap, bodies or a cruiser, then calls Say and compares lines that start with P. StartWith
 * writes a [Selling] config section before Start, so a test can begin from non-default settings.
 * Desk-guard tests advance game time before reading chat, so the delayed returns and alerts have
 * already run.
 */
using System;
using System.IO;
using System.Linq;
using Host;
using SimpleSell;
using UnityEngine;
using Xunit;

namespace SimpleSell.Tests
{
    /// <summary>Selling at the Company desk (scene: Gold bar $120, Airhorn $52, Large axle $36 on the ship).</summary>
    public class SellTests : HostTest
    {
        /// <summary>
        /// Prefix of every private reply from the mod; lines broadcast to everyone start with
        /// "[chat all]" instead and are written out in full.
        /// </summary>
        private const string P = "[chat] SimpleSell: ";

        /// <summary>
        /// Writes only a [Selling] section with the given setting, then replaces Game with a
        /// freshly started host so the setting is read at startup; the directory is created first
        /// so the write cannot fail on a missing folder.
        /// </summary>
        private void StartWith(string selling)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "local.simplesell.cfg"), "[Selling]\n" + selling + "\n");
            Game = Start();
        }

        private GrabbableObject Item(string name) => Game.FindItem(name);
        /// <summary>
        /// An item counts as on the ship only while its transform sits under the elevator
        /// transform; world position is not checked, so an unparented item near the ship is not on
        /// it.
        /// </summary>
        private bool OnShip(GrabbableObject o) => o.transform.IsChildOf(Game.Round.elevatorTransform);

        [Fact]
        public void C2_SellAmountPaysAtTodaysRate()
        {
            // Rate 0.8 plus a cruiser at (-16,0,0) that is not on the magnet, whose cash register
            // still counts as sellable scrap.
            Game.Land("company", 0.8f);
            Game.SpawnBody(10);
            Game.SpawnScrap("Cash register", 80, Vector3.zero, Game.AddCruiser(new Vector3(-16, 0, 0), false).transform);
            // $100 at 80 % needs $125 raw: the body first, then the closest scrap sum at or above $115.
            Assert.Equal(new[]
            {
                P + "Sold batch 1/1 — 3 items, $126.", P + "SOLD: 3 items for $126 raw", P + "Bodies x1 ($10)",
                P + "Cash register x1 ($80) · Large axle x1 ($36)", P + "Quota: 100/130 · Credits: +$100 (80% rate)",
            }, Say("/sell 100"));
            // 1100 means exactly 100 was added: 126 raw × 0.8 = 100.8, and neither the reply nor
            // the credits carry the fraction.
            Assert.Equal(1100, Game.Terminal.groupCredits);
            Assert.Empty(Game.Desk.itemsOnCounter);
            // Only the register and axle were picked: 80 + 36 = 116 beat the gold bar alone (120)
            // and airhorn plus register (132), so the two priciest ship items stay.
            Assert.True(OnShip(Item("Gold bar")) && OnShip(Item("Airhorn")));
        }

        [Fact]
        public void C3_SellQuotaMeetsItAtTheRateThenIsMet()
        {
            Game.Land("company", 0.5f);
            Game.SpawnScrap("Vase", 150, new Vector3(1, 0, 0));
            // Quota 130 at 50 % needs 260 raw: the vase (150) and gold bar (120) make 270, which
            // pays 135.
            var sold = Say("/sell quota");
            Assert.Contains(P + "SOLD: 2 items for $270 raw", sold);
            Assert.Equal(P + "Quota: 135/130 · Credits: +$135 (50% rate)", sold.Last());
            // The short form "q" is accepted; once the quota is met the command sells nothing and
            // replies with one line.
            Assert.Equal(new[] { P + "Quota already met." }, Say("/sell q"));
        }

        [Fact]
        public void SellRules_ExclusionsVersusRealShortfall()
        {
            Game.Land("company", 0.5f);
            // The exclusion is lifted in the finally block, so it is undone even when an assertion
            // inside fails.
            Say("/sell exclude gold bar");
            try
            {
                // $80 at 50 % = $160 raw: only $88 without the excluded gold bar, $208 with it.
                var best = Say("/sell 80");
                Assert.StartsWith(P + "Target $160 — best achievable is $88 with current exclusions (", best[0]);
                Assert.Contains(P + "SOLD: 2 items for $88 raw", best);
                // The airhorn and axle were already sold, leaving only the excluded gold bar, so a
                // $50 target (100 raw) finds nothing.
                Assert.StartsWith(P + "Target $100 — nothing sellable with current exclusions (", Say("/sell 50").Single());
                // Excluded items are left out of the raw total entirely: have 0, not 120.
                Assert.Equal(new[] { P + "Not enough scrap (have 0 raw value, need 1000)." }, Say("/sell 500"));
            }
            finally { Say("/sell include gold bar"); }
            // After the include the gold bar counts again (120 raw), but a target it cannot reach
            // sells nothing, so it stays on the ship.
            Assert.Equal(P + "Not enough scrap (have 120 raw value, need 1000).", Say("/sell 500").Single());
            Assert.True(OnShip(Item("Gold bar")));
        }

        [Fact]
        public void C4_SellAllInCounterLoadsOfTwelveWithOneSummary()
        {
            Game.Land("company", 1f);
            // 22 bolts of $10 on a 10-wide grid (x from -5 to 4, rows z 0 to 2) join the 208 of
            // scene scrap: 25 items, 428 raw.
            for (int i = 0; i < 22; i++) Game.SpawnScrap("Bolt", 10, new Vector3(i % 10 - 5, 0, i / 10));
            var console = Console.Out;
            var shown = new StringWriter();
            // Console output is captured because the vanilla sell popup is written there; the
            // original writer is restored in finally so later output is not lost.
            Console.SetOut(shown);
            string[] lines;
            try { lines = Say("/sell all"); } finally { Console.SetOut(console); }
            Assert.StartsWith(P + "Sold batch 1/3 — 12 items, $", lines[0]);
            Assert.StartsWith(P + "Sold batch 2/3 — 12 items, $", lines[1]);
            // A counter load holds at most 12 items, so 25 split as 12, 12 and 1; each load gets a
            // line, but the sale gets one SOLD summary.
            Assert.StartsWith(P + "Sold batch 3/3 — 1 items, $", lines[2]);
            Assert.Single(lines, l => l.Contains("SOLD:"));
            Assert.Contains(P + "Quota: 428/130 · Credits: +$428 (100% rate)", lines);
            // One aggregated box instead of the vanilla popup per counter load.
            Assert.DoesNotContain("[popup]", shown.ToString());
            // The HUD rewards box is filled once for all loads, with per-item lines grouped by
            // name: 22 bolts at $10 give 220.
            Assert.Equal("TOTAL: $428", Game.Hud.moneyRewardsTotalText.text);
            Assert.Contains("Bolt (x22) : 220", Game.Hud.moneyRewardsListText.text);

            // Outside a batched sale the game's own popup shows as usual.
            Game.SpawnScrap("Vase", 40, Vector3.zero);
            Game.ClientPutsOnDesk(Item("Vase"), 1);
            shown = new StringWriter();
            Console.SetOut(shown);
            try { Game.Desk.SellItemsOnServer(); } finally { Console.SetOut(console); }
            // 1468 = 1000 starting credits + 428 from the batched sale + 40 for the vase; once the
            // batched sale is over, the popup appears again.
            Assert.Contains("[popup] +40 credits (1 items), 1468 total", shown.ToString());
        }

        [Fact]
        public void C4_ConfirmSellAllOnlyWithinFifteenSeconds()
        {
            // With ConfirmSellAll on, /sell all only announces the item count and raw total, then
            // waits for /sell confirm.
            StartWith("ConfirmSellAll = true");
            Game.Land("company", 1f);
            Assert.Equal(new[] { P + "Nothing to confirm — /sell all first." }, Say("/sell confirm"));
            Assert.Equal(new[] { P + "Selling 3 item(s) (~$208 raw) — /sell confirm within 15s." }, Say("/sell all"));
            // A wait of a full 15 s is already too long, so the pending sale lapses.
            Game.Advance(15f);
            Assert.Equal(new[] { P + "Nothing to confirm — /sell all first." }, Say("/sell confirm"));
            // The short form "a" arms a new request; 13 s later it is still inside the window.
            Say("/sell a");
            Game.Advance(13f);
            Assert.Contains(P + "SOLD: 3 items for $208 raw", Say("/sell confirm"));
            // A confirm consumes the request, so a second one has nothing left.
            Assert.Equal(new[] { P + "Nothing to confirm — /sell all first." }, Say("/sell confirm"));
        }

        [Fact]
        public void C5_SellByNameAndBodies()
        {
            Game.Round.Start();
            Game.Advance(4f);
            Game.Land("company", 1f);
            Game.SpawnScrap("Gold bar", 80, new Vector3(1, 0, 0));
            Game.SpawnScrap("Gold bar", 100, new Vector3(2, 0, 0));
            Game.SpawnBody(8);
            Game.SpawnBody(12);
            Game.SpawnScrap("Shotgun", 60, new Vector3(3, 0, 0));
            // Three gold bars are on the ship (80, 100 and the scene's 120); asking for 2 sells
            // the 80 and 100, which the remaining bar's value of 120 confirms.
            Assert.Contains(P + "Gold bar x2 ($180)", Say("/sell gold 2"));
            Assert.Equal(120, Item("Gold bar").scrapValue);
            Assert.Contains(P + "Bodies x2 ($20)", Say("/sell bodies"));
            // Gear-listed items are refused by name, and the reply names the command that frees
            // them; the next test shows that command works.
            Assert.Equal(new[] { P + "Shotgun is on the gear list — /gear remove Shotgun to sell it." }, Say("/sell shotgun"));
            Say("/sell exclude airhorn");
            // The reply uses the item's own casing, Airhorn, though the command was typed in lower
            // case.
            try { Assert.Equal(new[] { P + "Airhorn is excluded from selling. Run /sell include Airhorn first." }, Say("/sell airhorn")); }
            finally { Say("/sell include airhorn"); }
            Assert.Equal(new[] { P + "No items matching \"walkie\"." }, Say("/sell walkie"));
        }

        [Fact]
        public void C5_AWeaponTakenOffTheGearListSellsOnAFreshConfig()
        {
            Game.Round.Start();
            Game.Land("company", 1f);
            Game.SpawnScrap("Shotgun", 60, new Vector3(3, 0, 0));
            Say("/gear remove shotgun");
            Assert.Contains(P + "Shotgun x1 ($60)", Say("/sell shotgun"));
        }

        [Fact]
        public void C6_ExcludeIncludeAndList()
        {
            Game.SpawnScrap("Golden cup", 40, new Vector3(1, 0, 0));
            Assert.Equal(new[] { P + "Excluded \"Airhorn\" from selling." }, Say("/sell exclude airhorn"));
            // Matching is case-insensitive, so the upper-case name hits the existing entry; the
            // exclusions list holds the lower-case form.
            Assert.Equal(new[] { P + "\"Airhorn\" is already excluded." }, Say("/sell exclude AIRHORN"));
            Assert.Contains("airhorn", string.Join("", Say("/sell exclusions")));
            Assert.Equal(new[] { P + "\"Airhorn\" removed from exclusions." }, Say("/sell include airhorn"));
            Assert.DoesNotContain("airhorn", string.Join("", Say("/sell exclusions")));
            // A prefix matching more than one known item is rejected; Golden cup is known here
            // because it was spawned above.
            Assert.Equal(new[] { P + "Ambiguous: Gold bar, Golden cup. Be more specific." }, Say("/sell exclude gol"));
            // Unknown names are stored anyway and removed the same way; a second include then
            // reports the name as absent.
            Assert.Equal(new[] { P + "No known item \"xyzzy\" — stored anyway (modded items may not be loaded yet)." }, Say("/sell exclude xyzzy"));
            Assert.Equal(new[] { P + "\"xyzzy\" removed from exclusions." }, Say("/sell include xyzzy"));
            Assert.Equal(new[] { P + "\"xyzzy\" was not excluded." }, Say("/sell include xyzzy"));
        }

        [Fact]
        public void C7_NoDeskAwayFromTheCompanyAndUsage()
        {
            string noDesk = P + "No sell desk here — land at the Company first.";
            Assert.Equal(new[] { noDesk }, Say("/sell 100"));
            Game.Land("company", 1f);
            // Leaving for orbit after landing takes the desk away again, for every form of /sell.
            Game.Orbit();
            Assert.Equal(new[] { noDesk }, Say("/sell all"));
            Assert.Equal(new[] { noDesk }, Say("/sell gold"));
            // A bare /sell prints a single usage line listing the modes.
            Assert.StartsWith(P + "Usage: /sell <amount|quota|all|", Say("/sell").Single());
        }

        [Fact]
        public void E6_DeskGuardBlocksFarItemsAndPutsThemBack()
        {
            Game.Land("company", 1f);
            Game.Advance(6f);
            int from = HUDManager.ChatLines.Count;
            // The gold bar placed at 40 is blocked; both the alert and the all-chat return notice
            // appear within the 3 s advance.
            Game.ClientPutsOnDesk(Item("Gold bar"), 40);
            Game.Advance(3f);
            Assert.Equal(new[]
            {
                P + "⚠ Blocked 1 item(s) beamed to the sell desk by a modded client. They go back on the ship by themselves.",
                "[chat all] SimpleSell: Put 1 item(s) back on the ship that were beamed to the desk ($120).",
            }, Game.ChatSince(from).Select(Plain));
            Assert.True(OnShip(Item("Gold bar")));
            Assert.Empty(Game.Desk.itemsOnCounter);

            // A second beam within 5 s gets no alert of its own; the next alert counts both.
            from = HUDManager.ChatLines.Count;
            Game.ClientPutsOnDesk(Item("Airhorn"), 30);
            Game.Advance(3f);
            Game.ClientPutsOnDesk(Item("Large axle"), 20);
            Game.Advance(3f);
            var lines = Game.ChatSince(from).Select(Plain).ToArray();
            // Two beams 3 s apart fall inside one 5 s window, so a single alert reports both
            // items.
            Assert.Single(lines, l => l.Contains("Blocked"));
            Assert.Contains(P + "⚠ Blocked 2 item(s) beamed to the sell desk by a modded client. They go back on the ship by themselves.", lines);
            Assert.True(OnShip(Item("Airhorn")) && OnShip(Item("Large axle")));
        }

        [Fact]
        public void E6_AutomaticReturnLeavesHandPlacedItemsOnTheCounter()
        {
            Game.Land("company", 1f);
            Game.Advance(6f);
            GrabbableObject axle = Item("Large axle");
            // The axle placed at 2 is treated as hand-placed and stays on the counter; only the
            // gold bar placed at 20 is sent back.
            Game.ClientPutsOnDesk(axle, 2);
            Game.ClientPutsOnDesk(Item("Gold bar"), 20);
            Game.Advance(3f);
            Assert.Equal(new[] { axle }, Game.Desk.itemsOnCounter);
            Assert.True(OnShip(Item("Gold bar")));
        }

        [Fact]
        public void A1_NoteDeskBlockedSendsTheItemBack()
        {
            Game.Land("company", 1f);
            var horn = Item("Airhorn");
            // The airhorn is unparented and moved 90 m away; NoteDeskBlocked still brings it back
            // with the $52 notice after 3 s, with no alert line.
            horn.transform.SetParent(null, false);
            horn.transform.position = new Vector3(90, 0, 0);
            int from = HUDManager.ChatLines.Count;
            SellApi.NoteDeskBlocked(horn);
            Game.Advance(3f);
            Assert.Equal(new[] { "[chat all] SimpleSell: Put 1 item(s) back on the ship that were beamed to the desk ($52)." },
                Game.ChatSince(from).Select(Plain));
            Assert.True(OnShip(horn));
        }

        [Fact]
        public void C17_ReturnTakesItemsOffTheCounterAndBack()
        {
            // With AutoReturnBeamedItems off, a blocked item stays off the ship and the alert
            // points to /return instead.
            StartWith("AutoReturnBeamedItems = false");
            Assert.Equal(new[] { P + "No sell desk here: /return works at the Company." }, Say("/return"));
            Game.Land("company", 1f);
            Game.Advance(6f);
            GrabbableObject horn = Item("Airhorn"), gold = Item("Gold bar"), axle = Item("Large axle");
            // The airhorn placed at 2 stays on the counter; the gold bar placed at 40 is blocked
            // but not returned.
            Game.ClientPutsOnDesk(horn, 2);
            int from = HUDManager.ChatLines.Count;
            Game.ClientPutsOnDesk(gold, 40);
            Game.Advance(3f);
            Assert.Equal(new[] { P + "⚠ Blocked 1 item(s) beamed to the sell desk by a modded client. /return puts them back on the ship." },
                Game.ChatSince(from).Select(Plain));
            Assert.Equal(new[] { horn }, Game.Desk.itemsOnCounter);
            Assert.False(OnShip(gold));

            axle.transform.SetParent(null, false);
            axle.transform.position = Game.Desk.transform.position + new Vector3(-5, 0, 0);
            // The axle is unparented 5 m from the desk: /return 3 brings back the counter's
            // airhorn and the gold bar (52 + 120 = 172) and leaves the axle behind.
            Assert.Equal(new[] { "[chat all] SimpleSell: Brought 2 item(s) back on the ship from the desk ($172), 1 taken off the counter." }, Say("/return 3"));
            Assert.Empty(Game.Desk.itemsOnCounter);
            Assert.True(OnShip(horn) && OnShip(gold) && !OnShip(axle));
            // Plain /return reaches further, 12 m by the later reply, and collects the axle for
            // $36; after that nothing is left.
            Assert.Equal(new[] { "[chat all] SimpleSell: Brought 1 item(s) back on the ship from the desk ($36)." }, Say("/return"));
            Assert.Equal(new[] { P + "Nothing to bring back from the desk (looked within 12m)." }, Say("/return"));
        }
    }
}
