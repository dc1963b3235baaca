/*
 * Exercises the ship-side commands on a round the constructor has already started: /stock, /gear,
 * /merge, /organize with its /e and /scrap forms, and /scrap update. Tests check the chat replies
 * and where items end up in ship- or cruiser-local coordinates. Items are created through Spawn's
 * one-line form and placed with PutAt, which makes that copy the last one put down for spot
 * commands; Find locates scene items by name. Restart can rewrite the config file and always
 * starts a fresh game, which is how persistence of anchors, gear and seeding is checked.
 */
using System.IO;
using System.Linq;
using Xunit;
using UnityEngine;

namespace SimpleSell.Tests
{
    /// <summary>Ship inventory, gear, merge and organizing: the round has started, as in the start.</summary>
    public class ShipTests : HostTest
    {
        /// <summary>
        /// Every test begins with the round started and 4 s passed.
        /// </summary>
        public ShipTests() => Begin();

        private void Begin() { Game.Round.Start(); Game.Advance(4f); }

        /// <summary>
        /// Without cfg the existing file is kept, so what the previous game saved is read back;
        /// with cfg it is overwritten first. Either way Game is replaced and the round started
        /// again.
        /// </summary>
        private void Restart(string cfg = null)
        {
            if (cfg != null) File.WriteAllText(Path.Combine(ConfigDir, "local.simplesell.cfg"), cfg);
            Game = Start();
            Begin();
        }

        /// <summary>"cruiser Gold bar 80": an item spawned on the ship floor or in the cruiser.</summary>
        private GrabbableObject Spawn(string line)
        {
            // The first word picks the place: only "cruiser" puts the item in the cruiser, any
            // other word means the ship floor; the remaining words (name and number) go to
            // Game.Spawn unchanged.
            string[] w = line.Split(' ');
            return Game.Spawn(w[0] == "cruiser", w.Skip(1).ToArray());
        }

        /// <summary>
        /// Parks a cruiser that is not on the magnet at the host's parking spot; /merge, /stock and
        /// cruiser spots need one.
        /// </summary>
        private void Park() => Game.AddCruiser(Host.GameHost.CruiserParking, false);

        /// <summary>The host stands at a ship- or cruiser-local spot and places (or drops) the item there.</summary>
        private void PutAt(GrabbableObject obj, bool inCruiser, float x, float y, float z, bool drop = false)
        {
            Game.Stand(inCruiser, new Vector3(x, y, z));
            Game.PutDown(obj, drop);
        }

        /// <summary>
        /// Single throws unless the command replied with exactly one line, so this also checks the
        /// reply count.
        /// </summary>
        private static string Reply(string[] lines) => lines.Single().Replace("[chat] SimpleSell: ", "");

        private static string[] Replies(string[] lines) => lines.Select(l => l.Replace("[chat] SimpleSell: ", "")).ToArray();

        /// <summary>
        /// First throws if no object has that item name; used for the scene's own items, which the
        /// tests do not spawn.
        /// </summary>
        private static GrabbableObject Find(string name)
            => Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).First(o => o.itemProperties.itemName == name);

        [Fact]
        public void C8_StockCountsShipCruiserAndProtected()
        {
            Park();
            Spawn("cruiser Gold bar 80");
            Spawn("ship Shotgun 2");
            // Ship 208 is the scene scrap alone, so the gear-listed shotgun is left out of Ship
            // and Total; Total 288 = 208 + the cruiser's 80.
            Assert.Equal("Ship: $208  |  Cruiser: $80  |  Total: $288  |  Quota left: $130  |  Protected: $30", Reply(Say("/st")));
        }

        [Fact]
        public void C9_GearReportAndList()
        {
            Park();
            Spawn("ship Flashlight 50");
            Spawn("cruiser Shotgun 1");
            // The report splits gear by location and counts copies by name.
            Assert.Equal("GEAR — ship: Flashlight x1 · cruiser: Shotgun x1", Reply(Say("/gear")));
            Assert.StartsWith("\"Airhorn\" is gear now", Reply(Say("/gear add airhorn")));
            Assert.Equal("\"Airhorn\" is already on the gear list.", Reply(Say("/g add Airhorn")));
            Assert.StartsWith("⚠ No item matches \"blorp\" — stored as-is", Reply(Say("/gear add blorp")));
            // The list is stored lower case and sorted, and keeps the seeded ammo, kitchen knife
            // and shotgun next to the two added names.
            Assert.Equal("Gear list (5): airhorn, ammo, blorp, kitchen knife, shotgun — /gear add|remove <item>", Reply(Say("/gear list")));
            // Once airhorn is gear, the scene's airhorn shows up in the ship part of the report.
            Assert.Equal("GEAR — ship: Airhorn x1, Flashlight x1 · cruiser: Shotgun x1", Reply(Say("/gear")));
            Assert.Equal("\"Airhorn\" removed from the gear list.", Reply(Say("/gear remove Airhorn")));
            // Removal matches case-insensitively, so the second attempt finds nothing and echoes
            // the name as typed.
            Assert.Equal("\"airhorn\" is not on the gear list.", Reply(Say("/gear remove airhorn")));
        }

        [Fact]
        public void C10_MergeMovesCruiserScrapToTheDoor()
        {
            Assert.Equal("No cruiser found.", Reply(Say("/merge")));
            Park();
            var gold = Spawn("cruiser Gold bar 80");
            var robot = Spawn("cruiser Toy robot 40");
            // Only items matching "gold" move; a merged item is reparented under the elevator and
            // placed at the ship-local door spot (-9, 0.05, 1).
            Assert.Equal("Merging 1 item(s) from the cruiser to the ship (1 type(s)).", Reply(Say("/merge gold")));
            Assert.Same(Game.Round.elevatorTransform, gold.transform.parent);
            Assert.Equal(new Vector3(-9, 0.05f, 1), gold.transform.localPosition);
            // A cruiser far from the ship is refused, and parking it again allows the merge.
            Game.AddCruiser(new Vector3(90, 0, 60), false);
            Assert.Equal("Cruiser is away — bring it to the ship first (no beaming).", Reply(Say("/m")));
            Park();
            Assert.Equal("Merging 1 item(s) from the cruiser to the ship (1 type(s)).", Reply(Say("/m")));
            // The robot lands on the same door spot as the gold bar; merged items are not spread
            // out.
            Assert.Equal(new Vector3(-9, 0.05f, 1), robot.transform.localPosition);
            Assert.Equal("Cruiser has no scrap to merge.", Reply(Say("/m")));
        }

        [Fact]
        public void C10_FullMergeLeavesGearListedScrap()
        {
            Park();
            var axle = Spawn("cruiser Large axle 36");
            Say("/gear add large axle");
            // A gear-listed item stays in the cruiser, and the reply says nothing was merged.
            Assert.Equal("Cruiser scrap is all excluded or has /scrap spots — nothing to merge.", Reply(Say("/merge")));
            Assert.Same(Game.Cruiser.transform, axle.transform.parent);
        }

        [Fact]
        public void E3_ReachingOrbitMergesWhenAutoMergeIsOn()
        {
            Park();
            var gold = Spawn("cruiser Gold bar 80");
            int from = HUDManager.ChatLines.Count;
            Game.Orbit();
            // With auto-merge off, reaching orbit neither merges nor writes to chat.
            Assert.Empty(Game.ChatSince(from));
            Assert.Same(Game.Cruiser.transform, gold.transform.parent);
            Assert.StartsWith("Auto-merge ON", Reply(Say("/merge auto")));
            from = HUDManager.ChatLines.Count;
            Game.Orbit();
            // With auto-merge on, orbit merges and posts exactly one chat line.
            Assert.Contains("Merging 1 item(s) from the cruiser to the ship", Game.ChatSince(from).Single());
            Assert.Same(Game.Round.elevatorTransform, gold.transform.parent);
        }

        [Fact]
        public void C11_OrganizeMovesItemsToTheirSpots()
        {
            var low = Spawn("ship Flashlight 30");
            var high = Spawn("ship Flashlight 90");
            PutAt(high, false, 5, 0, 3);
            // The spot comes from the copy put down last, the 90 one at (5,0,3); the other
            // flashlight is ignored, and the mode defaults to pile.
            Assert.StartsWith("\"Flashlight\" spot set on the ship, where the Flashlight you put down last sits (1 other copy ignored) (5,0,3), mode: pile.",
                Reply(Say("/organize set flashlight")));
            var horn = Find("Airhorn");
            PutAt(horn, false, 7, 1.2f, -2);
            Assert.StartsWith("\"Airhorn\" spot set on the ship", Reply(Say("/o set airhorn stack")));
            // The airhorn is moved off its spot so /organize has something to move.
            horn.transform.localPosition = Vector3.zero;

            // Gear and scrap get one reply each: the two flashlights, then the airhorn, matching
            // the equipment and scrap counts below.
            Assert.Equal(new[] { "Organized 2 item(s).", "Organized 1 item(s)." }, Replies(Say("/organize")));
            Assert.Equal(new Vector3(5, 0.03f, 3), low.transform.localPosition);
            Assert.Equal(new Vector3(5, 0.03f, 3), high.transform.localPosition);
            // Exact spots keep the saved height plus 0.03: 0 gives 0.03 and 1.2 gives 1.23.
            Assert.Equal(new Vector3(7, 1.23f, -2), horn.transform.localPosition);
            // Later runs still count items already on their spots, so the numbers repeat.
            Assert.Equal("Organized 1 item(s).", Reply(Say("/organize scrap")));
            Assert.Equal("Organized 2 item(s).", Reply(Say("/organize equipment")));
            Assert.Equal("Organized 2 item(s).", Reply(Say("/organize flashlight")));
            // An item with no spot gets a hint naming /scrap set, the scrap form of the command.
            Assert.Equal("No spot set for: Gold bar — put one where you want it and run /scrap set <item>.", Reply(Say("/organize gold bar")));
            var gold = Find("Gold bar");
            gold.itemProperties.twoHanded = true;
            PutAt(gold, false, 6, 0, 0);
            // 2h is a category: setting twoHanded on the gold bar lets the 2h spot and /organize
            // 2h apply to it.
            Say("/organize set 2h");
            gold.transform.localPosition = Vector3.zero;
            Assert.Equal("Organized 1 item(s).", Reply(Say("/organize 2h")));
            Assert.Equal(new Vector3(6, 0.03f, 0), gold.transform.localPosition);
            // Unknown names get an error instead of an empty run.
            Assert.StartsWith("Unknown item \"bogus\"", Reply(Say("/organize bogus")));
        }

        [Fact]
        public void C11_OrganizeHelpSpotsAndRemove()
        {
            var help = Replies(Say("/organize help"));
            Assert.Equal(4, help.Length);
            Assert.StartsWith("Usage: /organize [scrap|equipment] [ship|cruiser|<item>]", help[0]);
            PutAt(Spawn("ship Flashlight 50"), false, 5, 0, 3);
            Say("/organize set flashlight stack");
            // The flashlight's spot is listed, yet the per-item line says none are set; the
            // removal reply below calls it a gear spot.
            Assert.Equal(new[] { "Default spots — ship: (not set) · cruiser: (not set)", "Flashlight → ship (5,0,3) stack exact",
                "No per-item spots set. Put an item where you want it and run /organize set <item> [pile|stack] (shotguns: shotgun@0|1|2)." },
                Replies(Say("/organize spots")));
            Assert.Equal("Removed the gear spot for \"Flashlight\".", Reply(Say("/organize remove flashlight")));
            // delete works like remove; a second removal finds nothing.
            Assert.Equal("No spot was set for \"flashlight\".", Reply(Say("/organize delete flashlight")));
            // With no item name, stack is read as the mode, and the command asks for a name.
            Assert.StartsWith("Usage: put the item where you want it, then /organize set <item name>", Reply(Say("/organize set stack")));
        }

        [Fact]
        public void C12_EquipmentSpotsAndDefault()
        {
            var light = Spawn("ship Flashlight 50");
            PutAt(light, false, 4, 0, -4);
            // /e set without an item sets the default ship spot for gear from the item put down
            // last.
            Assert.Equal("Default ship gear spot set where the Flashlight you put down last sits (4,0,-4).", Reply(Say("/e set")));
            Assert.StartsWith("\"Flashlight\" spot set on the ship", Reply(Say("/e set flashlight stack")));
            Assert.Equal(new[] { "Default spots — ship: 4,0,-4 · cruiser: (not set)", "Flashlight → ship (4,0,-4) stack exact" }, Replies(Say("/e anchors")));
            // With its own spot removed, the flashlight falls back to the default spot.
            Assert.Equal("Removed the spot for \"flashlight\".", Reply(Say("/e remove flashlight")));
            var walkie = Spawn("ship Walkie-talkie 80");
            Assert.Equal("Organized 2 item(s).", Reply(Say("/organize equipment")));
            // Both go to the default spot at y 0.05, laid 0.25 apart along x: the flashlight at 4,
            // the walkie-talkie at 4.25.
            Assert.Equal(new Vector3(4, 0.05f, -4), light.transform.localPosition);
            Assert.Equal(new Vector3(4.25f, 0.05f, -4), walkie.transform.localPosition);
            Assert.StartsWith("Usage: /e set [item] [pile|stack]", Reply(Say("/e")));
        }

        [Fact]
        public void C13_ScrapSpotsAndUpdateModes()
        {
            PutAt(Find("Airhorn"), false, 7, 1.2f, -2);
            // A scrap spot taken from the airhorn at (7,1.2,-2), pile by default and exact in
            // height.
            Assert.StartsWith("\"Airhorn\" spot set on the ship, where the Airhorn you put down last sits (7,1.2,-2), mode: pile.", Reply(Say("/scrap set airhorn")));
            Assert.Equal("Airhorn → ship (7,1.2,-2) pile exact", Reply(Say("/scrap anchors")));
            Assert.Equal("Removed the spot for \"airhorn\".", Reply(Say("/scrap remove airhorn")));
            Assert.StartsWith("Usage: put the item where you want it, then /scrap set", Reply(Say("/scrap set")));
            // s u l turns on the live update; with no cruiser, the split form leaves out the
            // cruiser part.
            Say("/s u l");
            Assert.EndsWith("— ship: $208 · total: $208", Say("/s u split")[1]);   // no cruiser: no cruiser part
            Say("/s u both");

            Park();
            Spawn("cruiser Gold bar 80");
            var live = Say("/s u l");
            Assert.Equal("[chat] SimpleSell: Scrap Update Enabled (Live)", live[0]);
            // The live line goes to all players and shows one figure, 288 = 208 ship + 80 cruiser.
            Assert.Matches(@"^\[chat all\] .* — ship scrap: \$288$", live[1]);
            Assert.EndsWith("— ship: $208 · cruiser: $80 · total: $288", Say("/s u split")[1]);
            Assert.EndsWith("— cruiser: $80", Say("/s u cruiser")[1]);
            Assert.EndsWith("— ship: $208", Say("/s u ship")[1]);
            // p sends the update to the local chat only.
            Assert.StartsWith("[chat] ", Say("/s u p")[1]);
            Assert.Equal("Scrap Update Disabled", Reply(Say("/scrap update o")));
            Assert.StartsWith("Usage: /s u l (live)", Reply(Say("/s u")));
        }

        [Fact]
        public void E7_PlacedAndDroppedItemsAreRemembered()
        {
            var a = Spawn("ship Flashlight 30");
            var b = Spawn("ship Flashlight 60");
            // Before anything is put down, there is no copy to take the spot from.
            Assert.StartsWith("Place a Flashlight where you want it", Reply(Say("/o set flashlight")));
            PutAt(a, false, 2, 0, 2, drop: true);
            // A drop counts as putting down, just as placing does.
            Assert.Contains("put down last sits (1 other copy ignored) (2,0,2)", Reply(Say("/o set flashlight")));
            PutAt(b, false, 3, 0, 3);
            Assert.Contains("put down last sits (1 other copy ignored) (3,0,3)", Reply(Say("/o set flashlight")));
            b.isHeld = true;
            // A held item is skipped, so the spot falls back to the copy put down before it.
            Assert.Contains("(2,0,2)", Reply(Say("/o set flashlight")));
        }

        [Fact]
        public void A1_GearItemsAndForgetPlacement()
        {
            Say("/gear add flashlight");
            // GearItems returns the lower-case names: the three seeded ones plus flashlight.
            Assert.Equal(new[] { "ammo", "flashlight", "kitchen knife", "shotgun" }, SellApi.GearItems().OrderBy(s => s));
            var light = Spawn("ship Flashlight 30");
            PutAt(light, false, 2, 0, 2);
            // ForgetPlacement clears the remembered put-down, so /o set asks for a placement
            // again.
            SellApi.ForgetPlacement(light);
            Assert.StartsWith("Place a Flashlight where you want it", Reply(Say("/o set flashlight")));
        }

        [Fact]
        public void S2_DefaultExclusionsAndGearAreSeededOnce()
        {
            Assert.Contains("ExcludedItems = \n", ConfigText);   // the gear list governs the weapons
            Assert.Contains("Items = ammo,kitchen knife,shotgun", ConfigText);
            // DefaultExclusionsSeeded marks the defaults as written, which is why the removed
            // shotgun does not come back after the restart below.
            Assert.Contains("DefaultExclusionsSeeded = true", ConfigText);
            Say("/gear remove shotgun");
            Game.Round.Start();
            // Restart keeps the saved config, so the removal is read back and seeding does not run
            // again.
            Restart();
            Assert.Equal("Gear list (2): ammo, kitchen knife — /gear add|remove <item>", Reply(Say("/gear list")));
        }

        [Fact]
        public void ShipAndCruiserClassification()
        {
            Park();
            Spawn("cruiser Gold bar 80");
            var loose = Spawn("ship Toy robot 40");
            loose.transform.SetParent(null, false);
            loose.transform.position = new Vector3(-18, 0.5f, 5);   // inside the cruiser's box, not on it
            loose.isInShipRoom = true;                               // the cruiser check wins over ship flags
            var far = Spawn("ship Cash register 150");
            far.transform.SetParent(null, false);
            far.transform.position = new Vector3(50, 0, 50);
            far.isInShipRoom = far.isInElevator = false;
            // Cruiser 120 = the gold bar's 80 + the robot's 40 by position; the far cash register,
            // with both flags off, is in neither total.
            Assert.StartsWith("Ship: $208  |  Cruiser: $120  |  Total: $328", Reply(Say("/stock")));

            Game.AddCruiser(new Vector3(-14, 0, 0), true);           // on the magnet: counted with the ship
            // A cruiser on the magnet is counted with the ship: 208 + 120 = 328, cruiser 0.
            Assert.StartsWith("Ship: $328  |  Cruiser: $0  |  Total: $328", Reply(Say("/stock")));
            Say("/s u split");
            // In the split form, the ship part names the magnetted cruiser.
            Assert.EndsWith("— ship (incl. magnetted cruiser): $328", Say("/s u l")[1]);
            // Merging still works with the cruiser on the magnet.
            Assert.Equal("Merging 1 item(s) from the cruiser to the ship (1 type(s)).", Reply(Say("/merge")));
        }

        [Fact]
        public void AnchorsParseSaveAndSurviveARestart()
        {
            // Of the five entries, Airhorn has no fifth field, Broken has two coordinates, Toy
            // robot has odd case and spaces, one has no name and Odd has no mode; only Airhorn and
            // Toy robot are kept.
            Restart("[Scrap]\nItemAnchors = Airhorn|ship|1.5,0.2,-3|stack;Broken|ship|1,2|pile;Toy robot|CRUISER| 1, 0.5 ,2 |pile|exact;|ship|1,1,1|pile;Odd|ship|1,1,1\n");
            Game.MakeItem("Toy robot", true);
            // Without a fifth field the anchor is floor; CRUISER and the padded numbers come back
            // normalized.
            Assert.Equal("Airhorn → ship (1.5,0.2,-3) stack floor · Toy robot → cruiser (1,0.5,2) pile exact", Reply(Say("/scrap anchors")));
            var horn = Find("Airhorn");
            Assert.Equal("Organized 1 item(s).", Reply(Say("/organize airhorn")));
            // The floor anchor drops the saved y of 0.2 and places the airhorn at 0.05.
            Assert.Equal(new Vector3(1.5f, 0.05f, -3), horn.transform.localPosition);

            PutAt(Find("Large axle"), false, 2.004f, 0, -1.25f);
            Say("/scrap set large axle");
            // Saving rewrites the whole list sorted by name, leaves out the rejected entries, and
            // writes 2.004 as 2 while -1.25 stays.
            Assert.Contains("ItemAnchors = Airhorn|ship|1.5,0.2,-3|stack;Large axle|ship|2,0,-1.25|pile|exact;Toy robot|cruiser|1,0.5,2|pile|exact", ConfigText);
            Restart();
            Game.MakeItem("Toy robot", true);
            // The list reads back unchanged after a restart.
            Assert.StartsWith("Airhorn → ship (1.5,0.2,-3) stack floor · Large axle → ship (2,0,-1.25) pile exact · Toy robot → cruiser (1",
                Replies(Say("/scrap anchors"))[0]);
        }

        [Fact]
        public void PileVersusStackLeastFullOnTop()
        {
            var half = Spawn("ship Flashlight 50");
            var full = Spawn("ship Flashlight 100");
            var dead = Spawn("ship Flashlight 0");
            PutAt(half, false, 5, 0, 3);
            Say("/organize set flashlight");
            Say("/organize flashlight");
            // Pile puts every copy on the same point, at y 0.03.
            Assert.All(new[] { half, full, dead }, o => Assert.Equal(new Vector3(5, 0.03f, 3), o.transform.localPosition));

            PutAt(half, false, 5, 0, 3);
            Say("/organize set flashlight stack");
            Say("/organize flashlight");
            // Stack orders by the spawn number, highest at the bottom, each copy 0.15 higher: 100
            // at 0.03, 50 at 0.18, 0 at 0.33.
            Assert.Equal(0.03f, full.transform.localPosition.y, 3);
            Assert.Equal(0.18f, half.transform.localPosition.y, 3);
            Assert.Equal(0.33f, dead.transform.localPosition.y, 3);
        }

        [Fact]
        public void ShotgunsGroupByShells()
        {
            var g0 = Spawn("ship Shotgun 0");
            var g1 = Spawn("ship Shotgun 1");
            var g2 = Spawn("ship Shotgun 2");
            PutAt(g0, false, -2, 0, 3);
            // shotgun@2 needs a 2-shell gun as the copy put down last; g0 has no shells, so the
            // spot is not set.
            Assert.StartsWith("Place a Shotgun with 2 shell(s) where you want it", Reply(Say("/organize set shotgun@2")));
            Assert.StartsWith("\"Shotgun\" spot set", Reply(Say("/organize set shotgun")));
            // Plain shotgun covers all guns, grouped by shells from 2 down to 0, each group 0.4
            // further along x: -2, -1.6, -1.2.
            Assert.Equal("Organized 3 item(s). Shotguns: @2 x1 · @1 x1 · @0 x1.", Reply(Say("/organize shotgun")));
            Assert.Equal(new Vector3(-2, 0.03f, 3), g2.transform.localPosition);
            Assert.Equal(new Vector3(-1.6f, 0.03f, 3), g1.transform.localPosition);
            Assert.Equal(new Vector3(-1.2f, 0.03f, 3), g0.transform.localPosition);

            PutAt(g2, false, 6, 0, 3, drop: true);
            // Setting @2 from g2 dropped at (6,0,3) succeeds and notes that only 2-shell guns use
            // it.
            Assert.Contains("Only guns with 2 shell(s) go here", Reply(Say("/organize set shotgun@2")));
            var another = Spawn("ship Shotgun 2");
            g1.transform.localPosition = Vector3.zero;
            // @1 limits the run to the 1-shell gun, which returns to its slot in the shared
            // shotgun spot.
            Assert.Equal("Organized 1 item(s). Shotguns: @1 x1.", Reply(Say("/organize shotgun@1")));
            Assert.Equal(new Vector3(-1.6f, 0.03f, 3), g1.transform.localPosition);
            Say("/organize");
            // The new 2-shell gun goes to the @2 spot rather than the plain shotgun spot.
            Assert.Equal(new Vector3(6, 0.03f, 3), another.transform.localPosition);
            Assert.Equal("Removed the gear spot for \"Shotgun@2\".", Reply(Say("/organize remove shotgun@2")));
            // Only 0, 1 or 2 may follow the @, and items without shells reject the @ form.
            Assert.Equal("@ is the shells loaded: 0, 1 or 2 (shotgun@0, shotgun@1, shotgun@2).", Reply(Say("/organize set shotgun@3")));
            Assert.StartsWith("Flashlight has no shells", Reply(Say("/organize flashlight@1")));
        }

        [Fact]
        public void MergeLeavesExcludedAndAnchoredScrap()
        {
            // The robot keyword keeps the toy robot out of a full merge.
            Restart("[Merge]\nExcludeKeywords = robot\n");
            Park();
            var gold = Spawn("cruiser Gold bar 80");
            var robot = Spawn("cruiser Toy robot 40");
            var gun = Spawn("cruiser Shotgun 2");
            var till = Spawn("cruiser Cash register 150");
            PutAt(gold, true, 1, 0.5f, 2);
            Say("/scrap set gold bar");
            // Only the cash register moves: the gold bar has a cruiser spot, the robot is
            // keyword-excluded and the shotgun is gear.
            Assert.Equal("Merging 1 item(s) from the cruiser to the ship (1 type(s)).", Reply(Say("/merge")));
            Assert.Same(Game.Round.elevatorTransform, till.transform.parent);
            Assert.Equal("Cruiser scrap is all excluded or has /scrap spots — nothing to merge.", Reply(Say("/merge")));
            // A named merge does not find gear items, so the shotgun in the cruiser is reported
            // missing.
            Assert.Equal("No \"shotgun\" in the cruiser.", Reply(Say("/merge shotgun")));
            // Naming robot explicitly overrides the keyword exclusion.
            Assert.Equal("Merging 1 item(s) from the cruiser to the ship (1 type(s)).", Reply(Say("/merge robot")));
            Assert.Same(Game.Cruiser.transform, gold.transform.parent);
            Assert.Same(Game.Cruiser.transform, gun.transform.parent);
            Assert.Same(Game.Round.elevatorTransform, robot.transform.parent);
        }
    }
}
