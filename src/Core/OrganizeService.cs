/*
 * Moves loose scrap and gear on the ship or in the cruiser to per-item spots (anchors) saved in an
 * AnchorStore, and handles the chat commands that set, remove and list those spots. Organize
 * gathers eligible items, classifies where each one sits, and checks the count against the last
 * recorded tally through OrganizeGuards before anything moves. It then groups items by the spot
 * they resolve to, or by a location default for gear, and hands each group to PlaceGroup or
 * PlaceAtDefault, which move items through ItemPlacer's synced calls. SetAnchor records a spot
 * from a copy the commanding player just put down, or else one they are looking at, stored
 * relative to the ship or cruiser. Shotguns may carry an "@n" shell suffix that forms its own spot
 * key and filter, and the two static tally fields carry counts between RefreshTallies and Organize
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleSell.Features;
using UnityEngine;

namespace SimpleSell.Core
{
    /// <summary>
    /// Static and stateless apart from the two tally fields. Most command entry points wrap their
    /// work in try/catch and log the exception, so a failing run reports to the log instead of
    /// reaching the chat handler.
    /// </summary>
    internal static class OrganizeService
    {
        /// <summary>
        /// Gap between clumps at a default spot: cluster k sits k * 0.25 along the ship's right
        /// axis or the cruiser's local x, so the third cluster (k = 2) lands 0.5 units from the
        /// spot.
        /// </summary>
        private const float ClumpSpacing = 0.25f;
        /// <summary>
        /// Vertical gap per item in stack mode: the item at index i is raised i * 0.15, so the
        /// fourth item (i = 3) sits 0.45 above the spot.
        /// </summary>
        private const float StackStep = 0.15f;

        /// <summary>
        /// Spot key under which the two-handed category is stored; FindAnchor uses it as the last
        /// fallback, and UnusedSpotNote skips it because it names no single item.
        /// </summary>
        internal const string TwoHandedCategory = "Two-handed";

        /// <summary>
        /// Spaces and hyphens are stripped and the text lowercased before matching, so "Two Handed"
        /// becomes "twohanded" and "2-h" becomes "2h"; both hit. Null or blank input returns false
        /// with canonical left null.
        /// </summary>
        internal static bool TryCategory(string query, out string canonical)
        {
            canonical = null;
            if (string.IsNullOrWhiteSpace(query)) return false;
            switch (query.Replace(" ", "").Replace("-", "").ToLowerInvariant())
            {
                case "2h": case "2hand": case "2hands": case "2hander": case "2handed":
                case "2handers": case "twohand": case "twohands": case "twohander":
                case "twohanded": case "twohanders":
                    canonical = TwoHandedCategory;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null-safe check on both the object and its item definition, so it can be used directly
        /// as a filter predicate on any object.
        /// </summary>
        private static bool IsTwoHanded(GrabbableObject o)
        {
            return o != null && o.itemProperties != null && o.itemProperties.twoHanded;
        }

        /// <summary>
        /// The lazy first group stops at the first '@', so "shotgun @ 2" gives "shotgun" and "2".
        /// The second group takes only non-space characters followed by optional trailing space, so
        /// "shotgun@2 x" fails to match, and "shotgun@" matches with an empty count that TryParse
        /// later rejects.
        /// </summary>
        private static readonly Regex ShellSuffix = new Regex(@"^(.*?)\s*@\s*(\S*)\s*$", RegexOptions.Compiled);

        internal const int MaxShells = 2;

        /// <summary>
        /// Returns true with shells = -1 and name = the query when there is no '@'. Otherwise it
        /// returns true only for a non-empty name and a count from 0 to 2, and false with a
        /// chat-ready error. Example: "shotgun@2" gives name "shotgun" and shells 2, while
        /// "shotgun@3" gives false with shells reset to -1.
        /// </summary>
        internal static bool TrySplitShells(string query, out string name, out int shells, out string error)
        {
            name = query ?? "";
            shells = -1;
            error = null;
            if (string.IsNullOrEmpty(query) || query.IndexOf('@') < 0) return true; // no suffix, scope unchanged
            Match match = ShellSuffix.Match(query.Trim());
            if (!match.Success)
            {
                error = "@ goes after the gun's name: shotgun@0, shotgun@1 or shotgun@2.";
                return false;
            }
            name = match.Groups[1].Value.Trim();
            if (name.Length == 0)
            {
                error = "Put the item before the @: shotgun@0, shotgun@1 or shotgun@2.";
                return false;
            }
            // NumberStyles.None rejects signs and surrounding whitespace, so "-1" and "+2" fail
            // the parse as well as anything out of range.
            if (!int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out shells)
                || shells < 0 || shells > MaxShells)
            {
                // TryParse may already have written an out-of-range value such as 5, so shells is
                // put back to -1 to keep failed calls looking like "no filter".
                shells = -1;
                error = "@ is the shells loaded: 0, 1 or 2 (shotgun@0, shotgun@1, shotgun@2).";
                return false;
            }
            return true;
        }

        private const string SetUsage =
            "Usage: put the item where you want it, then /organize set <item name> [pile|stack]" +
            " — shotguns by shells: /organize set shotgun@2";

        internal const string OrganizeUsage =
            "Usage: /organize [scrap|equipment] [ship|cruiser|<item>] | <item name> | shotgun@0|1|2" +
            " | set <item>[@shells] [pile|stack] | remove <item> | anchors";

        /// <summary>
        /// Works on an Item definition rather than a placed object by checking the spawn prefab for
        /// a ShotgunItem component, so it can vet a typed name before any gun exists in the scene.
        /// </summary>
        internal static bool IsShotgunItem(Item item)
        {
            return item != null && item.spawnPrefab != null && item.spawnPrefab.GetComponent<ShotgunItem>() != null;
        }

        internal static int ShellsOf(ShotgunItem gun)
        {
            return Mathf.Clamp(gun.shellsLoaded, 0, MaxShells);
        }

        // anchor key for a shotgun spot: "shotgun" for any gun (plain), "shotgun@2" when the put-down
        // gun had 2 shells; every other item keeps its plain name
        internal static string AnchorKey(string itemName, int shells)
        {
            // Trace: ("Shotgun", 2) gives "Shotgun@2"; ("Shotgun", -1) gives "Shotgun". Shells of
            // -1 is how callers say "any count".
            return shells >= 0 ? itemName + "@" + shells : itemName;
        }

        // what a gun is called in the listing: "shotgun@2"; other items keep their names
        private static string DisplayName(GrabbableObject o)
        {
            // Non-shotgun objects fall through to the plain item name; the gun case always
            // includes a clamped count.
            if (o is ShotgunItem gun) return AnchorKey(o.itemProperties.itemName, ShellsOf(gun));
            return o.itemProperties.itemName;
        }

        // resolves the spot a placed item uses: for shotguns the shell-specific spot (shotgun@2) wins, the
        // plain shotgun spot is the fallback for shells without one; every other item just uses its plain one
        internal static ItemAnchor FindAnchor(AnchorStore store, GrabbableObject o)
        {
            // Lookup order is the shell-specific key, then the plain name, then the two-handed
            // category. Example: a gun with 1 shell and only a plain "Shotgun" spot misses
            // "Shotgun@1" and takes "Shotgun".
            if (o == null || o.itemProperties == null) return null;
            string item = o.itemProperties.itemName;
            ItemAnchor anchor = null;
            if (o is ShotgunItem gun) anchor = store.Get(AnchorKey(item, ShellsOf(gun)));
            if (anchor == null) anchor = store.Get(item);

            // The category spot is consulted only when neither the shell key nor the plain name
            // has an entry, so a per-item spot always outranks it.
            if (anchor == null && IsTwoHanded(o)) anchor = store.Get(TwoHandedCategory);
            return anchor;
        }

        private static string ShellSummary(IEnumerable<GrabbableObject> objs)
        {
            List<string> parts = objs.OfType<ShotgunItem>()
                .GroupBy(ShellsOf)
                .OrderByDescending(g => g.Key)
                .Select(g => "@" + g.Key + " x" + g.Count())
                .ToList();
            return parts.Count > 0 ? " Shotguns: " + string.Join(" · ", parts) + "." : "";
        }

        // splits a group by shells loaded, fullest first, when the option is on;
        // otherwise (or with only one cluster) the group stays whole
        private static List<List<GrabbableObject>> ShellClusters(List<GrabbableObject> items)
        {
            // With the option off, the caller's list comes back as a single cluster untouched.
            if (!ModConfig.GroupShotgunsByShells.Value) return new List<List<GrabbableObject>> { items };
            // Every non-shotgun shares the key int.MaxValue, so under descending order they form
            // one cluster placed before every shell cluster.
            List<List<GrabbableObject>> groups = items
                .GroupBy(o => o is ShotgunItem gun ? ShellsOf(gun) : int.MaxValue)
                .OrderByDescending(g => g.Key)
                .Select(g => g.ToList())
                .ToList();
            // When everything falls into one group, the original list is returned rather than the
            // grouped copy, so callers see no change for groups that are all one kind.
            return groups.Count > 1 ? groups : new List<List<GrabbableObject>> { items };
        }

        /// <summary>
        /// Step between shell clusters at a spot: slot 2 (empty guns) sits 2 * 0.4 = 0.8 from the
        /// anchor.
        /// </summary>
        private const float ShellGroupSpacing = 0.4f;

        // shell clusters render along the anchor: 2-shell ones nearest it, 0-shell furthest out
        private static int ShellSlot(GrabbableObject o, ItemAnchor anchor)
        {
            // Slot is 2 minus the shells: 2 shells give slot 0 at the spot, 1 gives slot 1, 0
            // gives slot 2. Slot 0 is also used for non-guns and whenever the option is off.
            if (!ModConfig.GroupShotgunsByShells.Value) return 0;
            if (!(o is ShotgunItem gun) || anchor.ItemName.IndexOf('@') >= 0) return 0; // spot-covered ones all pile at the spot
            return MaxShells - ShellsOf(gun);
        }

        /// <summary>
        /// Parses the suffix, resolves the bare name, then looks up its Item. It sends a chat
        /// message and returns false on each failure: a bad suffix, an ambiguous or unknown name,
        /// or an @ on a non-shotgun. On success the item may still be null, and callers treat that
        /// as gear.
        /// </summary>
        private static bool TryResolveWithShells(string query, out string canonical, out int shells, out Item item)
        {
            canonical = null;
            item = null;
            if (!TrySplitShells(query, out string bare, out shells, out string error))
            {
                ChatUtil.Send(error, false);
                return false;
            }
            ItemNameResolver.ResolveResult res = ItemNameResolver.Resolve(bare);
            if (res.Kind == ItemNameResolver.ResultKind.Ambiguous)
            {
                ChatUtil.Send("Ambiguous: " + string.Join(", ", res.Candidates) + ". Be more specific.", false);
                return false;
            }
            if (res.Kind != ItemNameResolver.ResultKind.Ok)
            {
                ChatUtil.Send("Unknown item \"" + bare + "\" — /organize [scrap|equipment] <item> to force a list, /organize anchors to see spots.", false);
                return false;
            }
            canonical = res.Name;
            item = ItemNameResolver.FindItem(canonical);
            if (shells >= 0 && !IsShotgunItem(item))
            {
                ChatUtil.Send(canonical + " has no shells — @ is for the shotgun: shotgun@0, shotgun@1, shotgun@2.", false);
                return false;
            }
            return true;
        }

        // the last /organize run's eligible count per store (before the item filter)
        private static int _lastScrapTally = -1, _lastEquipTally = -1;

        /// <summary>
        /// Any store other than Equipment reads and writes the scrap tally.
        /// </summary>
        internal static int LastTally(AnchorStore store) => store == AnchorStore.Equipment ? _lastEquipTally : _lastScrapTally;
        private static void SetTally(AnchorStore store, int tally) { if (store == AnchorStore.Equipment) _lastEquipTally = tally; else _lastScrapTally = tally; }

        // refills the tallies with a read-only pass over the same classification /organize uses
        internal static void RefreshTallies()
        {
            try
            {
                VehicleController vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
                Bounds? bounds = ScrapScanner.ComputeVehicleBounds(vehicle);
                bool atCompany = DeskHelper.HasSellDesk();
                int scrapCount = 0, equipCount = 0;
                foreach (GrabbableObject o in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
                {
                    if (o == null) continue;
                    bool isScrap = IsEligibleScrap(o);
                    // Scrap eligibility is checked first and equipment only when that fails, so an
                    // item is counted in one store at most.
                    bool isEquip = !isScrap && IsEligibleEquipment(o);
                    if (!isScrap && !isEquip) continue;
                    ScrapLocation loc = ClassifyForOrganize(o, vehicle, bounds, atCompany);
                    // Only ship and cruiser items count, including deliveries waiting at the
                    // company, which ClassifyForOrganize reports as ship.
                    if (loc != ScrapLocation.Ship && loc != ScrapLocation.Cruiser) continue;
                    if (isScrap) scrapCount++; else equipCount++;
                }
                _lastScrapTally = scrapCount;
                _lastEquipTally = equipCount;
            }
            catch (Exception ex) { Plugin.Logger?.LogError($"[OrganizeService.RefreshTallies] {ex}"); }
        }

        internal static bool IsEligibleEquipment(GrabbableObject o)
        {
            // Items held by anyone are excluded, so a player carrying gear is never pulled out of
            // their hands.
            return SimpleSell.Commands.UtilityCommands.IsEquipment(o) && !o.isHeld && !o.heldByPlayerOnServer;
        }

        // scrap = not a body, not currently held; placed scrap gets tidied, gear stays put
        internal static bool IsEligibleScrap(GrabbableObject o)
        {
            // Names on the gear list are excluded even when the definition marks them as scrap,
            // which leaves them to the equipment side.
            return o != null && o.itemProperties != null && o.itemProperties.isScrap
                   && !ScrapScanner.IsBody(o) && !o.isHeld && !o.heldByPlayerOnServer
                   && !GearList.Contains(o.itemProperties.itemName);
        }

        internal static void OrganizeEquipment(string arg, bool quiet = false)
        {
            // Equipment runs use the ship and cruiser default spots, and they report items without
            // a spot even on an unfiltered run.
            Organize(arg, AnchorStore.Equipment, IsEligibleEquipment, useLocationDefaults: true, setHint: "/e set", quiet: quiet);
        }

        internal static void OrganizeScrap(string arg, bool quiet = false)
        {
            // Scrap runs have no default spots: scrap without a spot stays where it is and is
            // reported only when a filter was given.
            Organize(arg, AnchorStore.Scrap, IsEligibleScrap, useLocationDefaults: false, setHint: "/scrap set", quiet: quiet);
        }

        // "put it where you want it, then /organize set <item> [pile|stack]"
        internal static void SetAnchorAuto(string[] parts)
        {
            // Only decides which store the spot belongs in. SetAnchor then re-parses the same
            // parts itself, mode word included.
            try
            {
                var words = new List<string>();
                // Index 2 skips the command word and "set", so words holds only the item name and
                // an optional mode.
                for (int i = 2; i < parts.Length; i++) words.Add(parts[i]);
                if (words.Count > 0)
                {
                    string last = words[words.Count - 1].ToLowerInvariant();
                    // The trailing mode word is removed here only so the name resolves; SetAnchor
                    // strips it again when reading the mode.
                    if (last == "stack" || last == "pile") words.RemoveAt(words.Count - 1);
                }
                if (words.Count == 0)
                {
                    ChatUtil.Send(SetUsage, false);
                    return;
                }
                string item = ItemNameResolver.JoinName(words.ToArray(), 0);
                // Category spots are always kept in the scrap store, and FindAnchor looks them up
                // only in whichever store a run uses.
                if (TryCategory(item, out _)) // "set 2h" / "set two-handed" goes to the scrap spots
                {
                    SetAnchor(parts, AnchorStore.Scrap, allowDefaults: false, usage: SetUsage, cmd: "/o set");
                    return;
                }
                if (!TrySplitShells(item, out string bare, out int shells, out string setError))
                {
                    ChatUtil.Send(setError, false);
                    return;
                }
                ItemNameResolver.ResolveResult res = ItemNameResolver.Resolve(bare);
                if (res.Kind == ItemNameResolver.ResultKind.Ambiguous)
                {
                    ChatUtil.Send("Ambiguous: " + string.Join(", ", res.Candidates) + ". Be more specific.", false);
                    return;
                }
                if (res.Kind != ItemNameResolver.ResultKind.Ok)
                {
                    ChatUtil.Send("Unknown item \"" + bare + "\" — check the spelling. /organize anchors lists your spots.", false);
                    return;
                }
                Item found = ItemNameResolver.FindItem(res.Name);
                // Gear-list names, names with no Item definition, and non-scrap items go to
                // Equipment. Example: a scrap item that was added to the gear list gets its spot
                // in Equipment, which matches how IsEligibleScrap excludes it.
                bool gearStore = GearList.Contains(res.Name) || found == null || !found.isScrap;
                // allowDefaults is false here, so "set ship" or a bare "set" becomes a usage
                // message instead of a default spot.
                SetAnchor(parts, gearStore ? AnchorStore.Equipment : AnchorStore.Scrap, allowDefaults: false, usage: SetUsage, cmd: "/o set");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[OrganizeService.SetAnchorAuto] {ex}"); }
        }

        // shared by /o help, /scrap help and /e help
        internal static void SendHelp()
        {
            ChatUtil.Send(OrganizeUsage, false);
            ChatUtil.Send("Pin a spot: put the item where you want it (floor, shelf, cupboard, ship or cruiser), then /organize set <item> [pile|stack]. It uses the one you put down last, else the one you're looking at.", false);
            ChatUtil.Send("Shotguns by shells: put a gun with 2 shells down, /organize set shotgun@2 (same for @1, @0).", false);
            ChatUtil.Send("Remove a spot: /organize remove <item> or /organize delete <item> (shotgun@2 too). See them all: /organize anchors.", false);
        }

        internal static void OrganizeOne(string query)
        {
            try
            {
                // A blank query shows the usage line rather than starting an unfiltered run.
                if (string.IsNullOrWhiteSpace(query)) { ChatUtil.Send(OrganizeUsage, false); return; }
                // The raw query is passed on because Organize recognises the category word itself
                // and then filters by IsTwoHanded instead of by name.
                if (TryCategory(query, out _)) { OrganizeScrap(query); return; } // "/organize 2h" = all two-handed items
                if (!TryResolveWithShells(query, out string canonical, out int shells, out Item item)) return;
                // Store choice follows the same rule as SetAnchorAuto, so a run looks in the store
                // where the spot was saved.
                bool isEquip = GearList.Contains(canonical) || item == null || !item.isScrap;
                // The filter is rebuilt as name plus suffix, for example "<name>@1", and Organize
                // splits it again into a name filter and a shell filter.
                string filter = AnchorKey(canonical, shells);
                if (isEquip) OrganizeEquipment(filter);
                else OrganizeScrap(filter);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[OrganizeService.OrganizeOne] {ex}"); }
        }

        // the player whose spot the set takes: the command author if controlled, else the local one
        internal static PlayerControllerB CommandPlayer()
        {
            // May still return null when there is neither a controlled invoker nor a local player,
            // and callers check for that.
            if (ChatUtil.Invoker != null && ChatUtil.Invoker.isPlayerControlled) return ChatUtil.Invoker;
            return GameNetworkManager.Instance?.localPlayerController;
        }

        // every item on the ship or in the cruiser that the predicate accepts
        private static List<(GrabbableObject Obj, ScrapLocation Loc)> GatherPlaced(Func<GrabbableObject, bool> match, VehicleController vehicle)
        {
            // Uses ClassifyPhysical rather than ClassifyForOrganize, so items in a waiting
            // delivery are never candidates for a spot; pocketed items are excluded as well.
            Bounds? bounds = ScrapScanner.ComputeVehicleBounds(vehicle);
            var candidates = new List<(GrabbableObject Obj, ScrapLocation Loc)>();
            foreach (GrabbableObject o in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            {
                if (o == null || o.isHeld || o.isPocketed || o.heldByPlayerOnServer
                    || o.itemProperties == null || !match(o)) continue;
                ScrapLocation loc = ClassifyPhysical(o, vehicle, bounds);
                if (loc != ScrapLocation.Ship && loc != ScrapLocation.Cruiser) continue;
                candidates.Add((o, loc));
            }
            return candidates;
        }

        /// <summary>
        /// Ten minutes: a copy placed longer ago than this no longer counts as "just put down".
        /// </summary>
        private const float JustPlacedWindowSeconds = 600f;
        /// <summary>
        /// View cone half-angle. Together with the distance limit below, an object counts as looked
        /// at only when it is within 8 units and within 12 degrees of the camera's forward
        /// direction.
        /// </summary>
        private const float LookConeDegrees = 12f;
        private const float LookMaxDistance = 8f;

        private enum PickWhy { JustPlaced, LookedAt }
        private struct PlacedPick { public GrabbableObject Obj; public ScrapLocation Loc; public PickWhy Why; }

        // the item a /organize set should copy from: the one this player put down last (within
        // the window) goes first, then the one on the ship/cruiser they're looking at.
        private static PlacedPick? PickPlacedCopy(List<(GrabbableObject Obj, ScrapLocation Loc)> candidates, PlayerControllerB player)
        {
            // The youngest placement by this player wins; on equal ages the earlier candidate is
            // kept because the test is >=.
            float bestAge = float.MaxValue;
            int bestIdx = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                // Only items this player's client id placed are considered; the age comes from
                // PlacementTracker.
                if (!PlacementTracker.TryPlacedBy(candidates[i].Obj, player.playerClientId, out float age)) continue;
                if (age > JustPlacedWindowSeconds || age >= bestAge) continue;
                bestAge = age;
                bestIdx = i;
            }
            if (bestIdx >= 0) return new PlacedPick { Obj = candidates[bestIdx].Obj, Loc = candidates[bestIdx].Loc, Why = PickWhy.JustPlaced };

            // The look fallback needs the gameplay camera; without it there is no pick and the
            // caller prints the placement hint.
            Transform cam = player.gameplayCamera != null ? player.gameplayCamera.transform : null;
            if (cam == null) return null;
            // Starting at the cone limit means only angles of 12 degrees or less qualify. With <=,
            // a later candidate at an equal angle replaces an earlier one.
            float bestAngle = LookConeDegrees;
            int lookIdx = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                Vector3 toObj = candidates[i].Obj.transform.position - cam.position;
                // Distance is measured from the camera, not the player's feet, so items on high
                // shelves count the same as floor items at equal range.
                if (toObj.magnitude > LookMaxDistance) continue;
                float angle = Vector3.Angle(cam.forward, toObj);
                if (angle <= bestAngle) { bestAngle = angle; lookIdx = i; }
            }
            return lookIdx < 0 ? (PlacedPick?)null : new PlacedPick { Obj = candidates[lookIdx].Obj, Loc = candidates[lookIdx].Loc, Why = PickWhy.LookedAt };
        }

        /// <summary>
        /// Converts the picked object's world position into the local space that anchors store: the
        /// ship's elevator transform, or the cruiser's item parent for any other location. Spots
        /// therefore follow the ship or cruiser when it moves. It sends a chat message and returns
        /// false when the transform is missing.
        /// </summary>
        private static bool TryLocalOf(GrabbableObject obj, ScrapLocation loc, VehicleController vehicle, out Vector3 local)
        {
            local = Vector3.zero;
            if (loc == ScrapLocation.Ship)
            {
                Transform ship = StartOfRound.Instance?.elevatorTransform;
                if (ship == null) { ChatUtil.Send("Ship not found.", false); return false; }
                local = ship.InverseTransformPoint(obj.transform.position);
                return true;
            }
            Transform parent = ItemPlacer.GetCruiserItemParent(vehicle);
            if (parent == null) { ChatUtil.Send("No cruiser found.", false); return false; }
            local = parent.InverseTransformPoint(obj.transform.position);
            return true;
        }

        private static string PickedFrom(PlacedPick pick, string label)
        {
            // Wording follows how the copy was chosen, so the confirmation tells the player which
            // item the spot was taken from.
            return pick.Why == PickWhy.JustPlaced
                ? "the " + label + " you put down last"
                : "the " + label + " you're looking at";
        }

        internal static void UnsetAuto(string name)
        {
            // Equipment is tried first, with the typed name and then the resolved key; the first
            // successful removal stops, so a name with spots in both stores needs a second remove
            // for the scrap one.
            if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /organize remove <item name> (or delete) — shotguns: /organize remove shotgun@2", false); return; }
            string canonical = CanonicalSpotName(name);
            if (AnchorStore.Equipment.Remove(name) || AnchorStore.Equipment.Remove(canonical)) { ChatUtil.Send($"Removed the gear spot for \"{canonical}\".", false); return; }
            if (AnchorStore.Scrap.Remove(name) || AnchorStore.Scrap.Remove(canonical)) { ChatUtil.Send($"Removed the scrap spot for \"{canonical}\".", false); return; }
            ChatUtil.Send($"No spot was set for \"{name}\".", false);
        }

        /// <summary>
        /// Flow: read the mode word, handle default-spot requests, resolve the target (a category
        /// or an item with an optional shell count), gather matching placed copies, pick one,
        /// convert it to local space and store it as an exact spot. Every failure sends a chat
        /// message and stores nothing.
        /// </summary>
        internal static void SetAnchor(string[] parts, AnchorStore store, bool allowDefaults, string usage, string cmd = "/o set")
        {
            try
            {
                PlayerControllerB player = CommandPlayer();
                if (player == null) { ChatUtil.Send("No player found to take the spot from.", false); return; }
                VehicleController vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
                var words = new List<string>();
                for (int i = 2; i < parts.Length; i++) words.Add(parts[i]);
                bool stackMode = false;
                if (words.Count > 0)
                {
                    string last = words[words.Count - 1].ToLowerInvariant();
                    // Only "stack" turns stack mode on; "pile" and no mode word both give a pile.
                    if (last == "stack" || last == "pile") { stackMode = (last == "stack"); words.RemoveAt(words.Count - 1); }
                }

                // "/gear set ship|cruiser" pins the per-location default spot
                string sub = words.Count == 1 ? words[0].ToLowerInvariant() : "";
                // With defaults allowed, a bare "set" pins the default spot at whichever location
                // the picked item is in, and "set ship" or "set cruiser" narrows the candidates to
                // that place.
                if (allowDefaults && (words.Count == 0 || sub == "ship" || sub == "cruiser"))
                {
                    SetDefaultAnchor(player, vehicle, sub == "ship" ? ScrapLocation.Ship : sub == "cruiser" ? ScrapLocation.Cruiser : (ScrapLocation?)null, cmd);
                    return;
                }
                // Without defaults, a bare "set" or a location word is not an item, so the usage
                // line is shown.
                if (words.Count == 0 || sub == "ship" || sub == "cruiser") { ChatUtil.Send(usage, false); return; }

                string item = ItemNameResolver.JoinName(words.ToArray(), 0);
                string canonical;
                string filterDisplay;
                string spotSuffix;          // what the hint tells the player to type after the command
                Func<GrabbableObject, bool> itemMatch;
                // Stays -1 for category spots and for plain names, which keeps the item filter
                // open to any shell count.
                int wantShells = -1;        // shotguns only: -1 = any shell count
                if (TryCategory(item, out string category))
                {
                    // "/organize set 2handers": the one you just put down (or are looking at)
                    // anchors the whole two-handed category
                    canonical = category;
                    filterDisplay = "two-handed item";
                    spotSuffix = "2handers";
                    itemMatch = IsTwoHanded;
                }
                else
                {
                    if (!TrySplitShells(item, out string bare, out wantShells, out string setError)) { ChatUtil.Send(setError, false); return; }
                    ItemNameResolver.ResolveResult res = ItemNameResolver.Resolve(bare);
                    if (res.Kind == ItemNameResolver.ResultKind.Ambiguous)
                    {
                        ChatUtil.Send("Ambiguous: " + string.Join(", ", res.Candidates) + ". Be more specific.", false);
                        return;
                    }
                    if (res.Kind != ItemNameResolver.ResultKind.Ok)
                    {
                        ChatUtil.Send("Unknown item \"" + bare + "\" — check the spelling. /organize anchors lists your spots.", false);
                        return;
                    }
                    string resolved = res.Name;
                    if (wantShells >= 0 && !IsShotgunItem(ItemNameResolver.FindItem(resolved)))
                    {
                        ChatUtil.Send(resolved + " has no shells — @ is for the shotgun: shotgun@0, shotgun@1, shotgun@2.", false);
                        return;
                    }
                    // Example: a resolved shotgun with @2 gives a key of its name plus "@2"; the
                    // hint repeats that key in lower case.
                    canonical = AnchorKey(resolved, wantShells);
                    filterDisplay = wantShells >= 0 ? resolved + " with " + wantShells + " shell(s)" : resolved;
                    spotSuffix = canonical.ToLowerInvariant();
                    // Matching here is exact equality on the normalized name, unlike the substring
                    // match in Organize, so only true copies of the item can supply the spot.
                    string want = Normalize(resolved);
                    int wantSh = wantShells;
                    itemMatch = o => Normalize(o.itemProperties.itemName) == want
                        && (wantSh < 0 || (o is ShotgunItem og && ShellsOf(og) == wantSh));
                }

                List<(GrabbableObject Obj, ScrapLocation Loc)> candidates = GatherPlaced(itemMatch, vehicle);
                PlacedPick? picked = PickPlacedCopy(candidates, player);
                if (picked == null)
                {
                    // The article follows the first letter of the display text: "item" would take
                    // "an", while "two-handed item" takes "a".
                    string article = filterDisplay.Length > 0 && "aeiouAEIOU".IndexOf(filterDisplay[0]) >= 0 ? "an" : "a";
                    ChatUtil.Send("Place " + article + " " + filterDisplay + " where you want it (or look at one), then " + cmd + " " + spotSuffix + "." + (candidates.Count > 0 ? $" ({candidates.Count} on the ship/cruiser, but you haven't just put one down or looked at one.)" : ""), false);
                    return;
                }
                PlacedPick pick = picked.Value;
                if (!TryLocalOf(pick.Obj, pick.Loc, vehicle, out Vector3 local)) return;

                // Exact = true makes PlaceGroup keep the stored height, so shelf or cupboard spots
                // are not snapped down to the floor.
                store.Set(new ItemAnchor { ItemName = canonical, Loc = pick.Loc, LocalPos = local, Stack = stackMode, Exact = true });
                string locName = pick.Loc == ScrapLocation.Ship ? "ship" : "cruiser";
                // The picked copy is one of the candidates, so the rest are reported as ignored;
                // with one candidate nothing extra is said.
                int others = candidates.Count - 1;
                ChatUtil.Send($"\"{canonical}\" spot set on the {locName}, where {PickedFrom(pick, filterDisplay)} sits" + (others > 0 ? $" ({others} other cop{(others == 1 ? "y" : "ies")} ignored)" : "") + $" ({AnchorStore.FormatVec3(local)}), mode: " + (stackMode ? "stack" : "pile") + ". /organize puts them there, height included." + (wantShells >= 0 ? $" Only guns with {wantShells} shell(s) go here; the rest use the plain shotgun spot." : ""), false);
                Plugin.Logger.LogInfo($"[OrganizeService.SetAnchor] {canonical} -> {locName} {AnchorStore.FormatVec3(local)} " +
                    $"({pick.Why}, {candidates.Count} candidate(s), store {(store == AnchorStore.Equipment ? "Equipment" : "Scrap")})");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[OrganizeService.SetAnchor] {ex}"); }
        }

        /// <summary>
        /// Writes the default spot as a formatted vector into the EquipShipAnchor or
        /// EquipCruiserAnchor config value, which Organize and ListAnchors parse back with
        /// TryParseVec3. No stack mode is kept for defaults, and PlaceAtDefault always snaps ship
        /// targets to the floor.
        /// </summary>
        private static void SetDefaultAnchor(PlayerControllerB player, VehicleController vehicle, ScrapLocation? want, string cmd)
        {
            // any item at all: whatever you just put down wins; otherwise whatever you're staring at on the ship/cruiser
            List<(GrabbableObject Obj, ScrapLocation Loc)> candidates = GatherPlaced(_ => true, vehicle);
            // Filtering happens before the pick, so "set ship" cannot pick an item in the cruiser
            // even if it was put down more recently.
            if (want != null) candidates = candidates.Where(c => c.Loc == want.Value).ToList();
            string locLabel = want == ScrapLocation.Ship ? " on the ship" : want == ScrapLocation.Cruiser ? " in the cruiser" : "";
            PlacedPick? picked = PickPlacedCopy(candidates, player);
            if (picked == null)
            {
                ChatUtil.Send("Put any item down" + locLabel + " where gear without its own spot should go (or look at one), then " + cmd + (want == ScrapLocation.Ship ? " ship" : want == ScrapLocation.Cruiser ? " cruiser" : "") + ".", false);
                return;
            }
            PlacedPick pick = picked.Value;
            if (!TryLocalOf(pick.Obj, pick.Loc, vehicle, out Vector3 local)) return;
            string src = pick.Obj.itemProperties.itemName;
            // The location comes from the picked item, so a bare "set" whose item sits in the
            // cruiser updates the cruiser default.
            if (pick.Loc == ScrapLocation.Ship)
            {
                ModConfig.EquipShipAnchor.Value = AnchorStore.FormatVec3(local);
                ChatUtil.Send("Default ship gear spot set where " + PickedFrom(pick, src) + " sits (" + AnchorStore.FormatVec3(local) + ").", false);
            }
            else
            {
                ModConfig.EquipCruiserAnchor.Value = AnchorStore.FormatVec3(local);
                ChatUtil.Send("Default cruiser gear spot set where " + PickedFrom(pick, src) + " sits (" + AnchorStore.FormatVec3(local) + ").", false);
            }
        }

        /// <summary>
        /// Pipeline: parse the scope or filter, classify every eligible item, run the abort guard
        /// against the tally, apply the item and shell filters, sort each item into a spot group, a
        /// default list or a report list, place the groups, then send a summary. The quiet flag
        /// suppresses most reports, but not the moved count, the abort or the cruiser-away line.
        /// </summary>
        internal static void Organize(string arg, AnchorStore store, Func<GrabbableObject, bool> eligible,
                                      bool useLocationDefaults, string setHint, bool quiet = false)
        {
            try
            {
                string scope = "";    // "" = both, "ship", or "cruiser"
                string itemFilter = null; // normalized substring match when arg isn't a scope
                // Only the exact lowercase words "ship" and "cruiser" set a scope; any other
                // non-blank argument becomes an item filter.
                if (arg == "ship" || arg == "cruiser") scope = arg;
                // "shotgun@2" narrows the run to guns put down with exactly 2 shells; plain "shotgun" stays every gun
                int shellFilter = -1;
                if (itemFilter == null && scope == "" && !string.IsNullOrWhiteSpace(arg))
                {
                    if (!TrySplitShells(arg, out string bare, out shellFilter, out string filterError))
                    {
                        if (!quiet) ChatUtil.Send(filterError, false);
                        return;
                    }
                    // The filter matches a substring after the alias is applied, so "shot" matches
                    // every item whose name contains it; a category word matches its items instead.
                    itemFilter = Normalize(ItemNameResolver.ApplyAlias(bare));
                }
                VehicleController vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
                Bounds? vehicleBounds = ScrapScanner.ComputeVehicleBounds(vehicle);
                GrabbableObject[] allItems = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
                bool atCompany = DeskHelper.HasSellDesk();
                // items waiting in a delivery at the company count as on the ship
                List<(GrabbableObject Obj, ScrapLocation Loc)> matched = allItems
                    .Where(o => o != null && eligible(o))
                    .Select(o => (Obj: o, Loc: ClassifyForOrganize(o, vehicle, vehicleBounds, atCompany)))
                    .Where(x => x.Loc == ScrapLocation.Ship || x.Loc == ScrapLocation.Cruiser)
                    .ToList();

                // eligible items that sit in the ship room or belong to the ship or the cruiser
                Transform shipTransform = StartOfRound.Instance?.elevatorTransform;
                // Counted from the game's own ship flags and parenting, independent of
                // ClassifyForOrganize, so a classification that suddenly misses items shows up as
                // a gap against this number.
                int eligibleOnBoard = allItems.Count(o => o != null && eligible(o)
                    && (o.isInShipRoom || o.isInElevator
                        || (shipTransform != null && o.transform.IsChildOf(shipTransform))
                        || (vehicle != null && o.transform.IsChildOf(vehicle.transform))));
                // the abort guard compares against the larger of the last tally and what's on board now
                int lastTally = Math.Max(LastTally(store), eligibleOnBoard);
                string cruiserBox = vehicleBounds.HasValue ? $"{vehicleBounds.Value.size.x:0.0}x{vehicleBounds.Value.size.y:0.0}x{vehicleBounds.Value.size.z:0.0}" : "none";
                Plugin.Logger?.LogInfo($"[OrganizeService.Organize] store={(store == AnchorStore.Equipment ? "Equipment" : "Scrap")} matched={matched.Count} " +
                    $"(ship={matched.Count(x => x.Loc == ScrapLocation.Ship)} cruiser={matched.Count(x => x.Loc == ScrapLocation.Cruiser)}) " +
                    $"lastTally={lastTally} cruiserBox={cruiserBox} magneted={vehicle != null && vehicle.magnetedToShip}");
                // The abort happens before anything moves and before the tally is updated, so a
                // bad reading does not lower the figure the next run compares against.
                if (OrganizeGuards.ShouldAbort(matched.Count, lastTally))
                {
                    Plugin.Logger?.LogWarning($"[OrganizeService.Organize] ABORTED: matched {matched.Count} vs last tally {lastTally}.");
                    ChatUtil.Send($"/organize stopped: it found {matched.Count} items on the ship/cruiser but the last count was {lastTally}. Nothing was moved. Try again in a moment, or tell Valvivo.", false);
                    return;
                }
                // Recorded before the item filter, so narrow runs like "/organize shotgun" do not
                // shrink the tally for later full runs.
                SetTally(store, matched.Count);

                List<(GrabbableObject Obj, ScrapLocation Loc)> items = matched
                    .Where(x => itemFilter == null || (TryCategory(arg, out _) ? IsTwoHanded(x.Obj) : Normalize(x.Obj.itemProperties.itemName).Contains(itemFilter)))
                    .Where(x => shellFilter < 0 || (x.Obj is ShotgunItem sg && ShellsOf(sg) == shellFilter))
                    .ToList();

                if (items.Count == 0)
                {
                    if (!quiet) ChatUtil.Send(shellFilter >= 0
                        ? $"No shotguns with {shellFilter} shell(s) loaded on the ship or in the cruiser (guns someone is holding are skipped)."
                        : itemFilter != null ? "No matching items found for \"" + arg + "\"." : "Nothing found to organize.", false);
                    return;
                }

                // Defaults apply only when the run allows them (the equipment runs); for scrap
                // both flags stay false even if the config strings parse.
                bool haveShipDefault = AnchorStore.TryParseVec3(ModConfig.EquipShipAnchor.Value, out Vector3 shipDefault) && useLocationDefaults;
                bool haveCruiserDefault = AnchorStore.TryParseVec3(ModConfig.EquipCruiserAnchor.Value, out Vector3 cruiserDefault) && useLocationDefaults;

                // Items that resolve to the same anchor are collected into one list, so each spot
                // is placed in a single PlaceGroup call with its shell slots and stacking.
                var anchorGroups = new Dictionary<ItemAnchor, List<GrabbableObject>>();
                var shipDefaultItems = new List<GrabbableObject>();
                var cruiserDefaultItems = new List<GrabbableObject>();
                var missing = new SortedSet<string>();
                var awayItems = new SortedSet<string>();
                var awayCount = new Dictionary<string, int>();
                // items whose spot lives in the OTHER store (gear you scrapped / scrap you made gear)
                var orphanSpots = new SortedSet<string>();
                AnchorStore otherStore = store == AnchorStore.Equipment ? AnchorStore.Scrap : AnchorStore.Equipment;
                bool sawShotgun = false;
                // while the cruiser is neither docked nor nearby, items whose spot is in the other
                // place stay where they are and are reported as left in place
                bool cruiserReturning = ItemPlacer.IsCruiserDockedOrNearby(vehicle);
                foreach (var x in items)
                {
                    GrabbableObject o = x.Obj;
                    string item = DisplayName(o);
                    ItemAnchor anchor = FindAnchor(store, o);
                    // Reported when an item has no spot in this store but one exists in the other,
                    // which happens after an item switches between scrap and gear.
                    if (anchor == null && FindAnchor(otherStore, o) != null) orphanSpots.Add(o.itemProperties.itemName);
                    // The scope is tested against the destination when a spot exists, so
                    // "/organize ship" also pulls a cruiser item whose spot is on the ship.
                    ScrapLocation loc = anchor != null ? anchor.Loc : x.Loc;
                    if (scope == "ship" && loc != ScrapLocation.Ship) continue;
                    if (scope == "cruiser" && loc != ScrapLocation.Cruiser) continue;

                    if (anchor != null)
                    {
                        // A cruiser spot with no cruiser in the scene cannot be resolved to world
                        // space, so the item is skipped.
                        if (anchor.Loc == ScrapLocation.Cruiser && vehicle == null) { awayItems.Add(item + " (no cruiser)"); continue; }
                        if (anchor.Loc != x.Loc && !cruiserReturning)
                        {
                            awayCount.TryGetValue(item, out int cnt);
                            awayCount[item] = cnt + 1;
                            continue;
                        }
                        // The group list is created on first use, so every list in the dictionary
                        // holds at least one item, which PlaceGroup relies on.
                        if (!anchorGroups.TryGetValue(anchor, out var group)) anchorGroups[anchor] = group = new List<GrabbableObject>();
                        group.Add(x.Obj);
                    }
                    else if (useLocationDefaults && x.Loc == ScrapLocation.Ship && haveShipDefault)
                    {
                        shipDefaultItems.Add(x.Obj);
                    }
                    else if (useLocationDefaults && x.Loc == ScrapLocation.Cruiser && haveCruiserDefault && vehicle != null)
                    {
                        cruiserDefaultItems.Add(x.Obj);
                    }
                    else if (useLocationDefaults || itemFilter != null)
                    {
                        // An unfiltered run lists guns under their plain name so the hint points
                        // at the shared spot; a shell-filtered run lists the "@n" form.
                        bool usePlainName = !(shellFilter >= 0) && x.Obj is ShotgunItem;
                        missing.Add(usePlainName ? x.Obj.itemProperties.itemName : item);
                        if (x.Obj is ShotgunItem) sawShotgun = true;
                    }
                    // else: no spot, no default — left exactly where it is
                }

                // each spot group is placed together; items at a default spot cluster by item
                Transform ship = StartOfRound.Instance?.elevatorTransform;
                int moved = 0;
                // Computed before placement and only over items that are about to move, so guns
                // left in place or lacking a spot do not appear in the note.
                string shellNote = ShellSummary(anchorGroups.Values.SelectMany(l => l)
                    .Concat(shipDefaultItems).Concat(cruiserDefaultItems));
                foreach (var kv in anchorGroups)
                    moved += PlaceGroup(kv.Value, kv.Key, ship, vehicle);
                moved += PlaceAtDefault(shipDefaultItems, ScrapLocation.Ship, shipDefault, ship, vehicle);
                moved += PlaceAtDefault(cruiserDefaultItems, ScrapLocation.Cruiser, cruiserDefault, ship, vehicle);

                if (moved > 0)
                    ChatUtil.Send($"Organized {moved} item(s).{shellNote}", false);
                if (awayCount.Count > 0)
                {
                    string left = string.Join(", ", awayCount.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} x{kv.Value}"));
                    ChatUtil.SendChunked($"Cruiser is away — left in place: {left}.", false);
                }
                if (missing.Count > 0 && !quiet)
                    ChatUtil.SendChunked($"No spot set for: {string.Join(", ", missing)} — put one where you want it and run {setHint} <item>.", false);
                // a shotgun without a spot also gets the shotgun spot hint
                if (sawShotgun && !quiet)
                    ChatUtil.Send("Shotgun spots: /organize set shotgun (every gun), or shotgun@2 / shotgun@1 / shotgun@0 (by shells loaded).", false);
                if (orphanSpots.Count > 0 && !quiet)
                    ChatUtil.SendChunked($"Spot not used for: {string.Join(", ", orphanSpots)} — it's in the " +
                        $"{(store == AnchorStore.Equipment ? "scrap" : "gear")} list, but the item counts as " +
                        $"{(store == AnchorStore.Equipment ? "gear" : "scrap")} now. Re-run /organize set <item> (or /gear add|remove).", false);
                // The closing notice appears only when nothing moved, nothing lacked a spot and
                // nothing was left for an away cruiser.
                if (moved == 0 && missing.Count == 0 && awayCount.Count == 0 && !quiet)
                    ChatUtil.Send("Nothing to organize in that scope.", false);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[OrganizeService.Organize] {ex}"); }
        }

        internal static ScrapLocation ClassifyPhysical(GrabbableObject o, VehicleController vehicle, Bounds? vehicleBounds)
        {
            // Parenting to the vehicle wins over any bounds test, so an item riding in the cruiser
            // counts as cruiser even where its position check might disagree.
            if (o != null && vehicle != null && o.transform.IsChildOf(vehicle.transform)) return ScrapLocation.Cruiser;
            return ScrapScanner.ClassifyLocation(o, vehicle, vehicleBounds);
        }

        // an item waiting in a delivery at the company reads as on the ship
        private static ScrapLocation ClassifyForOrganize(GrabbableObject o, VehicleController vehicle, Bounds? vehicleBounds, bool atCompany)
        {
            ScrapLocation loc = ClassifyPhysical(o, vehicle, vehicleBounds);
            // Only items that would otherwise read as Other are reclassified, and only while a
            // sell desk exists; items already on the ship or in the cruiser keep their location.
            if (loc == ScrapLocation.Other && atCompany && DropshipDeliveries.IsWaitingDelivery(o))
                return ScrapLocation.Ship;
            return loc;
        }

        // a spot group places as slightly spread clumps (by shell count for shotguns);
        // exact spots keep their height, others snap to the floor
        private static int PlaceGroup(List<GrabbableObject> items, ItemAnchor anchor, Transform ship, VehicleController vehicle)
        {
            // one pass per shell slot, fullest guns closest to the spot, emptier ones further out
            var passes = items.GroupBy(o => ShellSlot(o, anchor)).OrderBy(g => g.Key).ToList();
            int lastPass = passes[passes.Count - 1].Key;
            int moved = 0;

            if (anchor.Loc == ScrapLocation.Ship)
            {
                if (ship == null) return 0;
                Vector3 worldAnchor = ship.TransformPoint(anchor.LocalPos);
                // Exact spots go 0.03 above the stored point; floor spots are snapped down with
                // SnapToFloor.
                Vector3 spotBase = anchor.Exact ? worldAnchor + Vector3.up * 0.03f : ItemPlacer.SnapToFloor(worldAnchor);
                // further clumps step sideways, away from the wall when one side would leave the inner room
                Vector3 inward = lastPass > 0 ? SideInsideShip(worldAnchor, ship, lastPass) : Vector3.zero;
                foreach (var g in passes)
                {
                    Vector3 spotAnchor = spotBase;
                    if (g.Key > 0)
                    {
                        Vector3 shifted = worldAnchor + inward * (g.Key * ShellGroupSpacing);
                        // Shifted clumps of an exact spot look for a surface close to the shifted
                        // point and fall back to the spot's own height when there is none.
                        spotAnchor = anchor.Exact ? SurfaceNear(shifted, spotBase) : ItemPlacer.SnapToFloor(shifted);
                    }
                    int i = 0;
                    foreach (GrabbableObject o in anchor.Stack ? StackOrder(g) : g)
                    {
                        // Stack mode raises each item by StackStep in StackOrder order; pile mode
                        // puts every item of the pass on the same point.
                        Vector3 target = anchor.Stack ? spotAnchor + Vector3.up * (i * StackStep) : spotAnchor;
                        ItemPlacer.PlaceOnShipSynced(o, target);
                        moved++;
                        i++;
                    }
                }
            }
            else
            {
                // The cruiser step runs along local x toward its centre: with LocalPos.x = 1.2,
                // slot 2 lands at x = 1.2 - 0.8 = 0.4. Cruiser targets stay in local space with
                // the stored height and no floor snap.
                Vector3 inward = new Vector3(anchor.LocalPos.x > 0 ? -1f : 1f, 0f, 0f); // "inward" along the cruiser's long axis
                foreach (var g in passes)
                {
                    Vector3 shifted = anchor.LocalPos + inward * (g.Key * ShellGroupSpacing);
                    int i = 0;
                    foreach (GrabbableObject o in anchor.Stack ? StackOrder(g) : g)
                    {
                        Vector3 target = anchor.Stack ? shifted + Vector3.up * (i * StackStep) : shifted;
                        ItemPlacer.PlaceInCruiserSynced(o, vehicle, target);
                        moved++;
                        i++;
                    }
                }
            }
            return moved;
        }

        // stack order: items with nothing to top up first, then fullest to emptiest, so the least
        // full ends up on top. keeps list order when they're equal.
        private static IEnumerable<GrabbableObject> StackOrder(IEnumerable<GrabbableObject> items)
        {
            // With the option off, items keep their incoming order.
            if (!ModConfig.StackLeastFullOnTop.Value) return items;
            // Levels are read once per item into a list, so the ordering below does not call
            // ResourceLevel again.
            var levels = items.Select(o => (Obj: o, Level: ResourceLevel(o))).ToList();
            // Items with no level come first in their original order, then the rest fullest first;
            // because placing goes bottom-up, the least full ends on top. Example: levels [null,
            // 0.5, 1, null] give the two nulls, then 1, then 0.5.
            return levels.Where(x => x.Level == null).Select(x => x.Obj)
                .Concat(levels.Where(x => x.Level != null).OrderByDescending(x => x.Level.Value).Select(x => x.Obj))
                .ToList();
        }

        // gun shells/2, tank/fuel 0..1, battery charge 0..1, nothing to top up -> null (stays in list order)
        internal static float? ResourceLevel(GrabbableObject o)
        {
            try
            {
                if (o == null || o.itemProperties == null) return null;
                // Shell level is 0, 0.5 or 1 for 0, 1 or 2 loaded shells.
                if (o is ShotgunItem gun) return ShellsOf(gun) / (float)MaxShells;
                if (o is SprayPaintItem spray) return Mathf.Clamp01(spray.sprayCanTank);
                if (o is TetraChemicalItem tetra) return Mathf.Clamp01(tetra.fuel);
                if (o.itemProperties.requiresBattery)
                {
                    Battery bat = o.insertedBattery;
                    // A missing or empty battery counts as 0, so dead devices sort to the top of a
                    // stack.
                    return bat == null || bat.empty ? 0f : Mathf.Clamp01(bat.charge);
                }
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"[OrganizeService.ResourceLevel] {ex.Message}"); }
            return null;
        }

        // sideways direction for further clumps: the ship's right, flipped when that side leaves
        // the ship's inner room and the other side doesn't
        private static Vector3 SideInsideShip(Vector3 spotWorld, Transform ship, int steps)
        {
            // The start value is the ship's right axis; it is kept when the inner room is unknown
            // or the check throws.
            Vector3 side = ship.right;
            try
            {
                Collider inner = StartOfRound.Instance?.shipInnerRoomBounds;
                if (inner != null)
                {
                    // Both ends are tested at the farthest clump's distance (steps * 0.4), not at
                    // each clump.
                    float distance = steps * ShellGroupSpacing;
                    bool plusOutside = !inner.bounds.Contains(spotWorld + side * distance);
                    bool minusOutside = !inner.bounds.Contains(spotWorld - side * distance);
                    // The side flips only when right leaves the room and left stays inside; when
                    // both or neither leave, right is kept.
                    if (plusOutside && !minusOutside) side = -side;
                }
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"[OrganizeService.SideInsideShip] {ex.Message}"); }
            return side;
        }

        // raycasts down from just above the shifted point onto the surface below it;
        // with no surface there the fallback is used
        private static Vector3 SurfaceNear(Vector3 shifted, Vector3 fallback)
        {
            // With no StartOfRound the mask is -1, every layer, so the ray still runs against any
            // collider.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // The ray starts 0.25 above the point and runs 0.6, so it finds surfaces from 0.25
            // above to 0.35 below the shifted point; trigger colliders are ignored.
            if (UnityEngine.Physics.Raycast(shifted + Vector3.up * 0.25f, Vector3.down,
                                            out RaycastHit hit, 0.6f, mask, QueryTriggerInteraction.Ignore))
                return new Vector3(shifted.x, hit.point.y + 0.03f, shifted.z);
            return fallback;
        }

        /// <summary>
        /// Clusters are formed by item name, then split by shell count through ShellClusters, and
        /// each cluster shares one target with no stacking. Names keep the order in which they
        /// first appear in the list.
        /// </summary>
        private static int PlaceAtDefault(List<GrabbableObject> items, ScrapLocation loc, Vector3 anchorLocal, Transform ship, VehicleController vehicle)
        {
            if (items.Count == 0) return 0;
            // one clump per item name (and shell count), each a step further along
            var clusters = items.GroupBy(o => o.itemProperties.itemName).SelectMany(g => ShellClusters(g.ToList())).ToList();
            int moved = 0;
            if (loc == ScrapLocation.Ship)
            {
                if (ship == null) return 0;
                Vector3 spotWorld = ship.TransformPoint(anchorLocal);
                for (int k = 0; k < clusters.Count; k++)
                {
                    // Ship clusters step along the ship's right axis and are snapped to the floor,
                    // so the default spot's stored height is not used here.
                    Vector3 target = ItemPlacer.SnapToFloor(spotWorld + ship.right * (k * ClumpSpacing));
                    foreach (GrabbableObject o in clusters[k])
                    {
                        ItemPlacer.PlaceOnShipSynced(o, target);
                        moved++;
                    }
                }
            }
            else
            {
                for (int k = 0; k < clusters.Count; k++)
                {
                    // Cruiser clusters step along local x from the default point and are not
                    // snapped.
                    Vector3 target = anchorLocal + new Vector3(k * ClumpSpacing, 0f, 0f);
                    foreach (GrabbableObject o in clusters[k])
                    {
                        ItemPlacer.PlaceInCruiserSynced(o, vehicle, target);
                        moved++;
                    }
                }
            }
            return moved;
        }

        internal static void Unset(string name, AnchorStore store)
        {
            if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: remove <item name> (or delete)", false); return; }
            if (store.Remove(name))
            {
                ChatUtil.Send($"Removed the spot for \"{name}\".", false);
                return;
            }
            // also try the resolved spot name (item name as listed, with its @shells)
            string canonical = CanonicalSpotName(name);
            if (canonical != name && store.Remove(canonical))
            {
                ChatUtil.Send($"Removed the spot for \"{canonical}\".", false);
                return;
            }
            ChatUtil.Send($"No spot was set for \"{name}\".", false);
        }

        // typed name -> spot key: the category, or the resolved item name with its @shells
        private static string CanonicalSpotName(string name)
        {
            // Category words map to the single category key whatever spelling was typed.
            if (TryCategory(name, out string category)) return category;
            // A malformed suffix or an unresolved name returns the input unchanged, so the
            // caller's removal simply fails to find it.
            if (!TrySplitShells(name, out string bare, out int shells, out _)) return name;
            ItemNameResolver.ResolveResult res = ItemNameResolver.Resolve(bare);
            // Example: "shotgun @ 1" resolves to the item's listed name plus "@1"; a plain name
            // keeps no suffix because shells is -1.
            return res.Kind == ItemNameResolver.ResultKind.Ok ? AnchorKey(res.Name, shells) : name;
        }

        internal static void ListAnchors(AnchorStore store, bool showDefaults, string setHint)
        {
            // Defaults are shown only for the gear listing; an unparsable or empty config value
            // shows as "(not set)".
            if (showDefaults)
            {
                string shipSpot = AnchorStore.TryParseVec3(ModConfig.EquipShipAnchor.Value, out Vector3 shipPos) ? AnchorStore.FormatVec3(shipPos) : "(not set)";
                string cruiserSpot = AnchorStore.TryParseVec3(ModConfig.EquipCruiserAnchor.Value, out Vector3 cruiserPos) ? AnchorStore.FormatVec3(cruiserPos) : "(not set)";
                ChatUtil.Send($"Default spots — ship: {shipSpot} · cruiser: {cruiserSpot}", false);
            }
            // Entries are sorted by spot name, so the shell variants of one item sit next to its
            // plain spot.
            var all = store.All.OrderBy(a => a.ItemName).ToList();
            if (all.Count == 0) { ChatUtil.Send("No per-item spots set. Put an item where you want it and run " + setHint + " <item> [pile|stack] (shotguns: shotgun@0|1|2).", false); return; }
            // Each entry shows place, local position, pile or stack, and exact or floor, plus a
            // note when the spot can no longer be used.
            var parts = all.Select(a => a.ItemName + " → " + (a.Loc == ScrapLocation.Ship ? "ship" : "cruiser") + " (" + AnchorStore.FormatVec3(a.LocalPos) + ") " + (a.Stack ? "stack" : "pile") + (a.Exact ? " exact" : " floor") + UnusedSpotNote(store, a.ItemName));
            ChatUtil.SendChunked(string.Join(" · ", parts), false);
        }

        // old spots can point at gear that was since scrapped (or the other way around); say so
        // instead of leaving the entry looking like it works
        private static string UnusedSpotNote(AnchorStore store, string spotName)
        {
            try
            {
                // The category key names no single item, so it has no scrap or gear status to
                // check.
                if (string.IsNullOrEmpty(spotName) || spotName == TwoHandedCategory) return "";
                int at = spotName.IndexOf('@');
                // The "@n" suffix is dropped before the lookup, so a shell-specific spot is judged
                // by its gun's definition.
                string baseName = at >= 0 ? spotName.Substring(0, at) : spotName;
                Item found = ItemNameResolver.FindItem(baseName);
                if (found == null)
                {
                    List<Item> all = StartOfRound.Instance?.allItemsList?.itemsList;
                    // A missing name is flagged only when the item list is available; before the
                    // game has it loaded, no note is given rather than a wrong one.
                    return all == null ? "" : " [no item has this name, never used — /organize remove " + spotName + "]";
                }
                // Uses the same gear rule as the store choice in SetAnchorAuto, so the note
                // appears exactly when a new set would pick the other store.
                bool gear = GearList.Contains(found.itemName) || !found.isScrap;
                if (store == AnchorStore.Equipment && !gear) return " [unused: " + found.itemName + " is scrap now — /organize set it again or /gear add it]";
                if (store == AnchorStore.Scrap && gear) return " [unused: " + found.itemName + " is gear now — /organize set it again]";
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"[OrganizeService.UnusedSpotNote] {ex.Message}"); }
            return "";
        }

        private static string Normalize(string name)
        {
            // Only spaces are removed, unlike TryCategory, which also drops hyphens: "Metal Sheet"
            // becomes "metalsheet", while a hyphen stays part of the name.
            return name.Replace(" ", string.Empty).ToLowerInvariant();
        }
    }
}
