/*
 * Handles the mod's local chat commands for managing the gear list, reporting gear and scrap
 * stock, estimating the overtime bonus, and moving cruiser scrap into the ship. The classification
 * helpers at the top decide what counts as equipment or stays out of a merge. Gear, Stock and
 * Merge use those helpers, or ScrapScanner, to find items and sort them into ship and cruiser.
 * Overtime works only from TimeOfDay quota fields, with DaysAtPayout turning the remaining time
 * into whole paid days. Every reply goes through ChatUtil with broadcast turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using SimpleSell.Core;
using GameNetcodeStuff;
using BepInEx.Configuration;

namespace SimpleSell.Commands
{
    internal static class UtilityCommands
    {
        /// <summary>
        /// Matches when any comma-separated keyword occurs as a substring of the item name, after
        /// both have their spaces removed and are lowercased. For example, "Shot Gun" matches the
        /// list "key, shotgun" through "shotgun". Blank or whitespace-only entries become empty
        /// needles and are skipped, and an item with no name never matches.
        /// </summary>
        private static bool MatchesKeywordList(GrabbableObject obj, string csv)
        {
            if (obj == null || obj.itemProperties == null) return false;
            string itemName = obj.itemProperties.itemName;
            if (string.IsNullOrEmpty(itemName)) return false;
            string normalName = itemName.Replace(" ", string.Empty).ToLowerInvariant();
            foreach (var kw in csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string needle = kw.Trim().Replace(" ", string.Empty).ToLowerInvariant();
                if (needle.Length > 0 && normalName.Contains(needle))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Items matching the configured merge-exclude keywords stay in the cruiser during an
        /// unfiltered merge and are not counted as protected.
        /// </summary>
        private static bool IsExcludedFromMerge(GrabbableObject obj) =>
            MatchesKeywordList(obj, ModConfig.MergeExcludeKeywords.Value);

        // Equipment = everything the player owns that's NOT scrap: gear the
        // crew brought along and anything the ship or store supplies. Bodies
        // are left to the dedicated body organizer.
        internal static bool IsEquipment(GrabbableObject obj)
        {
            if (obj == null || obj.itemProperties == null) return false;
            if (ScrapScanner.IsBody(obj)) return false;   // BodyOrganizer's job
            string itemName = obj.itemProperties.itemName;
            if (string.IsNullOrEmpty(itemName)) return false;
            // The order of checks matters. The body check comes first, so a body is never
            // equipment even if it is on the gear list. The gear list is checked before isScrap,
            // so a scrap item added through /gear still counts as equipment.
            if (GearList.Contains(itemName)) return true; // built-in or /gear-declared
            if (obj.itemProperties.isScrap) return false;
            // Any other non-scrap item is equipment unless its name matches one of the configured
            // non-gear keywords.
            return !MatchesKeywordList(obj, ModConfig.EquipmentNonGearKeywords.Value);
        }

        internal static void GearAdd(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                ChatUtil.Send("Usage: /gear add <item name>", broadcast: false);
                return;
            }

            // Same alias + fuzzy resolution every player command uses.
            var res = ItemNameResolver.Resolve(name);
            // Ok stores the resolved canonical name. Ambiguous stores nothing and lists the
            // candidates. Unknown stores the text exactly as typed.
            switch (res.Kind)
            {
                case ItemNameResolver.ResultKind.Ok:
                    // A false result means the name was already on the list, so the command
                    // reports it as a duplicate rather than as newly added.
                    if (GearList.Add(res.Name))
                        ChatUtil.Send($"\"{res.Name}\" is gear now — shows in /gear, organizes as " +
                                      "equipment, never sold or merged.", broadcast: false);
                    else
                        ChatUtil.Send($"\"{res.Name}\" is already on the gear list.", broadcast: false);
                    break;

                case ItemNameResolver.ResultKind.Ambiguous:
                    ChatUtil.Send("Ambiguous: " + string.Join(", ", res.Candidates) + ". Be more specific.",
                        broadcast: false);
                    break;

                case ItemNameResolver.ResultKind.Unknown:
                    // Keep the verbatim storing for unmatched items — it's the
                    // way to pre-declare something NOT in this moon's scan —
                    // but say plainly that it won't do anything yet. A typo
                    // doing nothing silently is exactly the foot-gun the
                    // rest of the mod's commands avoid.
                    GearList.Add(res.Name);
                    ChatUtil.Send($"⚠ No item matches \"{name}\" — stored as-is, but it will ONLY match an " +
                                  $"item literally named \"{name}\". Check the spelling; /gear remove drops it.",
                        broadcast: false);
                    break;

                default:
                    ChatUtil.Send("Usage: /gear add <item name>", broadcast: false);
                    break;
            }
        }

        internal static void GearRemove(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                ChatUtil.Send("Usage: /gear remove <item name>", broadcast: false);
                return;
            }
            // Verbatim first (so typo-stored entries can still be removed),
            // then the fuzzy resolution for properly-typed names.
            if (GearList.Remove(name))
            {
                ChatUtil.Send($"\"{name}\" removed from the gear list.", broadcast: false);
                return;
            }
            // The fuzzy fallback is used only when resolution gives a single Ok match. An
            // ambiguous or unknown result is reported as not on the list.
            var res = ItemNameResolver.Resolve(name);
            if (res.Kind == ItemNameResolver.ResultKind.Ok && GearList.Remove(res.Name))
                ChatUtil.Send($"\"{res.Name}\" removed from the gear list.", broadcast: false);
            else
                ChatUtil.Send($"\"{name}\" is not on the gear list.", broadcast: false);
        }

        internal static void GearListShow()
        {
            if (GearList.Count == 0)
            {
                ChatUtil.Send("Gear list empty — non-scrap items are gear automatically; /gear add <item> declares more.",
                    broadcast: false);
                return;
            }
            // Entries are listed in alphabetical order together with the count. The chunked sender
            // is used because the text grows with every entry.
            ChatUtil.SendChunked($"Gear list ({GearList.Count}): " +
                                 string.Join(", ", GearList.All.OrderBy(s => s)) +
                                 " — /gear add|remove <item>",
                broadcast: false);
        }

        // Reports the equipment lying in the ship and cruiser.
        // Observer only — the crew decides what gets sold.
        internal static void Gear()
        {
            try
            {
                // The vehicle and its bounds are looked up once and reused to classify every item.
                // A null vehicle is passed straight through to the location classifier.
                var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
                var vehicleBounds = ScrapScanner.ComputeVehicleBounds(vehicle);
                bool cruiserDocked = vehicle != null && vehicle.magnetedToShip;

                var all = UnityEngine.Object.FindObjectsByType<GrabbableObject>(
                    FindObjectsSortMode.None);
                // Non-equipment is dropped before location classification. Only items classified
                // as Ship or Cruiser are kept, so equipment elsewhere on the map is not reported.
                var items = all.Where(IsEquipment)
                    .Select(o => new { Obj = o, Loc = ScrapScanner.ClassifyLocation(o, vehicle, vehicleBounds) })
                    .Where(x => x.Loc == ScrapLocation.Ship || x.Loc == ScrapLocation.Cruiser)
                    .ToList();

                var ship = items.Where(x => x.Loc == ScrapLocation.Ship).Select(x => x.Obj);
                var cruiser = items.Where(x => x.Loc == ScrapLocation.Cruiser).Select(x => x.Obj);

                // While the cruiser is magneted to the ship, only the ship section is printed and
                // the cruiser section is left out.
                string line = cruiserDocked
                    ? $"GEAR — ship: {SummariseGear(ship)}"
                    : $"GEAR — ship: {SummariseGear(ship)} · cruiser: {SummariseGear(cruiser)}";

                ChatUtil.SendChunked(line, broadcast: false);
            }
            catch (Exception ex)
            {
                // A failure is logged and no chat reply is sent.
                Plugin.Logger.LogError($"[Gear] {ex}");
            }
        }

        private static string SummariseGear(IEnumerable<GrabbableObject> objs)
        {
            // Items are grouped by name and the groups are sorted. For example, two Flashlights
            // and one Key give "Flashlight x2, Key x1". An empty input gives "(none)".
            var parts = objs.GroupBy(o => o.itemProperties.itemName)
                .OrderBy(g => g.Key)
                .Select(g => $"{g.Key} x{g.Count()}")
                .ToList();
            return parts.Count > 0 ? string.Join(", ", parts) : "(none)";
        }

        internal static void Stock()
        {
            // This first scan keeps protected items. Its totals minus the counted scan below give
            // the "Protected" figure.
            var shipAndCruiser = ScrapScanner.ScanAll(shipAndCruiserOnly: true, applyExclusions: false);
            var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
            // These counts feed only the diagnostic log line below, not the chat reply.
            int bodiesFound = shipAndCruiser.Count(x => ScrapScanner.IsBody(x.Object));
            int cruiserItems = shipAndCruiser.Count(x => x.Location == ScrapLocation.Cruiser);
            int shipItems = shipAndCruiser.Count(x => x.Location == ScrapLocation.Ship);
            Plugin.Logger?.LogInfo($"[Stock] vehicleFound={vehicle != null} magneted={vehicle?.magnetedToShip} " +
                                   $"bodies={bodiesFound} cruiserItems={cruiserItems} shipItems={shipItems}");
            // Scrap only — gear is the user's to do with as they please.
            var counted = ScrapScanner.ScanAll(shipAndCruiserOnly: true, applyExclusions: true);
            // Ship and cruiser values come from the scan with exclusions applied. For example, if
            // the unexcluded scan sums to 500 + 200 and this one to 400 + 200, the Protected
            // figure is 100.
            int shipVal = ScrapScanner.SumValue(counted, ScrapLocation.Ship);
            int cruiserVal = ScrapScanner.SumValue(counted, ScrapLocation.Cruiser);
            // Protected is the value in the first scan beyond the counted scan's totals. It is
            // shown only when positive.
            int protectedVal = ScrapScanner.SumValue(shipAndCruiser, ScrapLocation.Ship)
                + ScrapScanner.SumValue(shipAndCruiser, ScrapLocation.Cruiser) - shipVal - cruiserVal;
            int combined = shipVal + cruiserVal;
            int quotaRemaining = QuotaInfo.Remaining;

            string bankSuffix = "";
            // The bank balance is added to Total and shown only when the bridge reports one. Quota
            // left comes from QuotaInfo and is not reduced by these totals.
            if (BankBridge.TryGet(out int bankBalance, out int bankGoal))
            {
                combined += bankBalance;
                bankSuffix = $"  |  Bank: ${bankBalance}";
            }

            string protectedSuffix = protectedVal > 0 ? $"  |  Protected: ${protectedVal}" : "";
            ChatUtil.Send(
                $"Ship: ${shipVal}  |  Cruiser: ${cruiserVal}{bankSuffix}  |  Total: ${combined}  |  Quota left: ${quotaRemaining}{protectedSuffix}",
                broadcast: false);
        }

        internal static void Overtime(string arg = "")
        {
            var tod = TimeOfDay.Instance;
            if (tod == null)
            {
                ChatUtil.Send("No quota data right now.", broadcast: false);
                return;
            }
            int target = tod.profitQuota;
            int fulfilled = tod.quotaFulfilled;
            int days = tod.daysUntilDeadline;
            // The game pays the bonus for however many days remain after the
            // deadline day's own sell. Saving the ship mid-day must not inflate
            // the estimate by counting the remainder of today.
            int daysAtPayout = DaysAtPayout(tod);
            // Shortfall is clamped at zero, so it stays positive only while the quota is unmet.
            int shortfall = Mathf.Max(0, target - fulfilled);
            // Each paid day is worth 15. DaysAtPayout can come back negative, and then dayPart
            // subtracts.
            int dayPart = daysAtPayout * 15;
            int overshoot = Math.Max(0, fulfilled - target);
            // Integer division drops the overshoot remainder. For example, a target of 1000, 1230
            // fulfilled and 3 paid days gives 230 / 5 + 45 = 91. The total is clamped at zero.
            int bonus = Mathf.Max(0, overshoot / 5 + dayPart);
            // The note explains the difference whenever the time-adjusted day count differs from
            // the raw daysUntilDeadline.
            string daysNote = daysAtPayout == days
                ? $"{daysAtPayout} day(s) left"
                : $"{days} day(s) left now, counted as {daysAtPayout} because the day ends before the bonus is paid";

            if (shortfall > 0)
            {
                // Below target the day count pays nothing either: the quota has
                // to be met before any bonus exists. Say that instead of
                // presenting the negative day-part as if it were money coming.
                var inv = ScrapScanner.ScanAll(shipAndCruiserOnly: true, applyExclusions: true);
                // On hand is the value of excluded-filtered scrap in the ship and cruiser, plus
                // any bank balance.
                int onHand = ScrapScanner.SumValue(inv, ScrapLocation.Ship)
                    + ScrapScanner.SumValue(inv, ScrapLocation.Cruiser);
                if (BankBridge.TryGet(out int bankBalance, out _)) onHand += bankBalance;
                // Projects the bonus as if everything on hand were sold. For example, a target of
                // 1000, 800 fulfilled, 300 on hand and dayPart 30 give (1100 - 1000) / 5 + 30 =
                // 50.
                int projAfterSale = Mathf.Max(0, Mathf.Max(0, fulfilled + onHand - target) / 5 + dayPart);
                ChatUtil.Send($"Quota ${shortfall} short — no bonus until it's met. " +
                              $"Days pay ${dayPart} ({daysAtPayout} x 15; {daysNote}).",
                    broadcast: false);
                ChatUtil.Send(onHand >= shortfall
                        ? $"Selling everything on hand (${onHand}) clears it and pays ~${projAfterSale}."
                        : $"Everything on hand (${onHand}) still leaves ${shortfall - onHand} to find.",
                    broadcast: false);
                return;
            }

            // Leftover is the part of the overshoot below the next whole 5. For example, an
            // overshoot of 232 leaves 2, so 3 more sold adds $1.
            int leftover = overshoot % 5;
            string wasteLine = leftover > 0
                ? $" ${leftover} of the overshoot doesn't count yet: ${5 - leftover} more sold adds $1."
                : " The overshoot divides evenly, nothing wasted.";
            string dayLine = dayPart < 0 ? $"- ${-dayPart}" : $"+ ${dayPart}";
            ChatUtil.Send(
                $"Overtime now ${bonus}: ${overshoot / 5} from ${overshoot} overshoot " +
                dayLine + $" ({daysNote})." + wasteLine,
                broadcast: false);

            // /overtime <target> asks the reverse question: with the days left
            // already paying <dayPart>, what overshoot does the target need,
            // and therefore how much more has to enter the company's hands.
            if (string.IsNullOrWhiteSpace(arg))
            {
                ChatUtil.Send("Each day early is worth $15; every whole $5 of overshoot adds $1. " +
                              "/overtime <target> works out what's left to sell.",
                    broadcast: false);
                return;
            }
            // A leading "$" is stripped, so "$1500" and "1500" parse the same. Zero and negative
            // targets get the usage message.
            if (!int.TryParse(arg.TrimStart('$'), out int need) || need <= 0)
            {
                ChatUtil.Send("Usage: /overtime <target bonus>, for example /overtime 1500",
                    broadcast: false);
                return;
            }
            if (need <= dayPart)
            {
                ChatUtil.Send($"The days left already pay ${dayPart}, so ${need} needs no overshoot.",
                    broadcast: false);
                return;
            }
            // Reverses the bonus formula. For example, a target of 100 with dayPart 45 needs (100
            // - 45) * 5 = 275 overshoot. With a current overshoot of 230, 45 more has to be sold.
            int neededOvershoot = (need - dayPart) * 5;
            int shortfallToSell = neededOvershoot - overshoot;
            if (shortfallToSell <= 0)
            {
                ChatUtil.Send($"Already there: ${bonus} is at or above ${need}.",
                    broadcast: false);
                return;
            }
            // The rate is clamped to at least 0.01 so the division below stays finite. Without a
            // StartOfRound instance the rate is taken as 1.
            float rate = StartOfRound.Instance != null
                ? Mathf.Max(0.01f, StartOfRound.Instance.companyBuyingRate) : 1f;
            // The scrap value needed before the rate is applied, rounded up. For example, 45 at a
            // rate of 0.8 gives 56.25, so 57.
            int scrapGross = Mathf.CeilToInt(shortfallToSell / rate);
            // The gross scrap figure and the percentage are shown only when the rate is noticeably
            // below 100%.
            ChatUtil.Send(rate < 0.999f
                    ? $"For ${need}: sell ${shortfallToSell} more (about ${scrapGross} " +
                      $"of scrap at today's {Mathf.RoundToInt(rate * 100f)}% rate). /sell {shortfallToSell}"
                    : $"For ${need}: sell ${shortfallToSell} more. /sell {shortfallToSell}",
                broadcast: false);
        }

        // The day count the game pays the overtime bonus for: floor, because
        // selling on the deadline day itself no longer earns a day.
        internal static int DaysAtPayout(TimeOfDay tod)
        {
            int daysLeft = tod.daysUntilDeadline;
            // A zero day length means the time system was never set up
            // (and would divide by zero), so fall back to the raw count then.
            var sor = StartOfRound.Instance;
            // Without a StartOfRound, on a challenge file, or with a non-positive day length, the
            // raw day count is returned unchanged.
            if (tod.totalTime <= 0f || sor == null || sor.isChallengeFile)
                return daysLeft;
            var level = sor.currentLevel;
            float untilDeadline = tod.timeUntilDeadline;
            // On moons with running time, or once the deadline day is reached, the rest of the
            // current day is removed. For example, with timeUntilDeadline 250, 60 left today and a
            // day length of 100, the result is floor(1.9) = 1.
            if ((level != null && level.planetHasTime) || daysLeft <= 0)
                untilDeadline -= tod.globalTimeAtEndOfDay - tod.globalTime;
            // Floor rounds toward negative infinity, so a slightly negative remainder becomes -1.
            // This is how a negative day-part can arise.
            return (int)Mathf.Floor(untilDeadline / tod.totalTime);
        }

        internal static void Merge(string itemFilter = null, bool quiet = false)
        {
            var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>();
            if (vehicle == null)
            {
                // Quiet mode suppresses the chat replies for early exits. The missing-door-anchor
                // message and the final summary are still sent.
                if (!quiet) ChatUtil.Send("No cruiser found.", broadcast: false);
                return;
            }
            if (!ItemPlacer.IsCruiserDockedOrNearby(vehicle))
            {
                if (!quiet) ChatUtil.Send("Cruiser is away — bring it to the ship first (no beaming).", broadcast: false);
                return;
            }

            bool filtered = !string.IsNullOrWhiteSpace(itemFilter);
            // The alias is applied first, then normalized and singularized, so plural filters such
            // as "keys" can still match "key".
            if (filtered) itemFilter = ItemNameResolver.ApplyAlias(itemFilter);
            string filterNorm = filtered ? ItemNameResolver.NormalizeName(itemFilter) : null;
            // Singular form of the target, so plural filters still match.
            string filterSingular = filtered ? ItemNameResolver.Singularize(filterNorm) : null;

            // Only scrap that physically sits in the cruiser, bodies excluded.
            var mergeBounds = ScrapScanner.ComputeVehicleBounds(vehicle);
            // A filtered merge relies on the scanner's exclusions. An unfiltered merge scans
            // without them and applies its own exclusion, gear and anchor checks in the loop
            // below. Only items physically inside the cruiser are kept, and bodies are removed.
            var all = ScrapScanner.ScanAll(shipAndCruiserOnly: false, applyExclusions: filtered)
                .Where(x => OrganizeService.ClassifyPhysical(x.Object, vehicle, mergeBounds) == ScrapLocation.Cruiser
                         && !ScrapScanner.IsBody(x.Object))
                .ToList();

            var toMove = new List<ScrapItem>();
            int protectedCount = 0;
            int anchored = 0;
            foreach (var item in all)
            {
                string name = item.Object?.itemProperties?.itemName;
                if (string.IsNullOrEmpty(name)) continue;

                if (filtered)
                {
                    string normBase = ItemNameResolver.NormalizeName(name);
                    // A filtered merge matches by substring on the normalized name, against either
                    // the filter as typed or its singular form. It does not check the gear list or
                    // anchors.
                    if (normBase.Contains(filterNorm) || normBase.Contains(filterSingular))
                        toMove.Add(item);
                }
                else
                {
                    // merge-exclude keywords, the sell exclusion list and the gear
                    // list keep scrap in the cruiser
                    if (IsExcludedFromMerge(item.Object))
                        continue;
                    // Items on the sell exclusion list or the gear list are counted as protected
                    // and are reported separately from the keyword exclusions.
                    if (ExclusionList.Contains(name) || GearList.Contains(name))
                    {
                        protectedCount++;
                        continue;
                    }
                    // pinned spot wins over the merge pool
                    if (OrganizeService.FindAnchor(AnchorStore.Scrap, item.Object) != null)
                    {
                        anchored++;
                        continue;
                    }
                    toMove.Add(item);
                }
            }

            if (protectedCount > 0)
                Plugin.Logger?.LogInfo($"[Merge] left {protectedCount} sell-excluded item(s) in the cruiser.");
            if (anchored > 0)
                Plugin.Logger?.LogInfo($"[Merge] left {anchored} item(s) with /scrap spots (use /organize scrap).");
            else if (!filtered && AnchorStore.Scrap.All.Count > 0 && all.Count > 0)
            {
                // Anchors exist but matched nothing — log both sides so the
                // mismatch can be seen.
                string keys = string.Join(", ", AnchorStore.Scrap.All.Select(a => a.ItemName));
                string names = string.Join(", ", all.Select(x => x.Object?.itemProperties?.itemName).Where(n => !string.IsNullOrEmpty(n)).Distinct());
                Plugin.Logger?.LogWarning($"[Merge] scrap anchors matched nothing — stored keys: [{keys}] · cruiser items: [{names}]");
            }

            // With nothing to move, the reply distinguishes a filter miss, everything excluded or
            // anchored, and an empty cruiser.
            if (toMove.Count == 0)
            {
                if (!quiet)
                {
                    if (filtered)
                        ChatUtil.Send($"No \"{itemFilter}\" in the cruiser.", broadcast: false);
                    else if (protectedCount + anchored > 0)
                        ChatUtil.Send("Cruiser scrap is all excluded or has /scrap spots — nothing to merge.", broadcast: false);
                    else
                        ChatUtil.Send("Cruiser has no scrap to merge.", broadcast: false);
                }
                return;
            }

            // Uses the ship door node, or the elevator transform when there is no door node.
            var anchor = StartOfRound.Instance?.shipDoorNode ?? StartOfRound.Instance?.elevatorTransform;
            if (anchor == null)
            {
                ChatUtil.Send("Could not find ship door anchor.", broadcast: false);
                return;
            }

            // Stacks start one unit in front of the anchor.
            Vector3 origin = anchor.position + anchor.forward * 1.0f;
            var groups = toMove.GroupBy(x => x.Object.itemProperties.itemName).ToList();
            var right = anchor.right;

            var shipPositions = new List<(GrabbableObject obj, Vector3 pos)>();
            for (int g = 0; g < groups.Count; g++)
            {
                // Each item type gets one stack, spaced 0.125 along the anchor's right. For
                // example, type index 2 sits 0.25 to the right of the origin. Every item of that
                // type shares the floor-snapped point.
                Vector3 stackPos = origin + right * (g * 0.125f);
                stackPos = ItemPlacer.SnapToFloor(stackPos);

                foreach (var item in groups[g])
                    shipPositions.Add((item.Object, stackPos));
            }

            // All positions go to the placer in a single batch call, after every stack point is
            // computed.
            ItemPlacer.PlaceBatchOnShip(shipPositions);

            ChatUtil.Send($"Merging {toMove.Count} item(s) from the cruiser to the ship " +
                          $"({groups.Count} type(s)).", broadcast: false);
        }
    }
}
