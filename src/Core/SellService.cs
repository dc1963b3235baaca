/*
 * Turns chat sell requests into a set of items that is handed to DeskHelper.DepositAndSell.
 * Execute converts a credit target into raw scrap value using the buying rate. It takes every body
 * first, then the cheapest-overshoot subset of scrap that covers the rest. When it falls short, it
 * rescans without exclusions to tell whether the exclusions caused the gap. ExecuteByName parses
 * an optional trailing count, refuses names covered by gear or exclusions, and sells the cheapest
 * matching items first.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;

namespace SimpleSell.Core {

    internal static class SellService
    {
        internal enum Mode { Amount, Quota, All }

        internal static void Execute(Mode mode, int amount = 0)
        {
            // Nothing is scanned or sold unless a sell desk is present.
            if (!DeskHelper.HasSellDesk())
            {
                ChatUtil.Send("No sell desk here — land at the Company first.");
                return;
            }

            var all = ScrapScanner.ScanAll(shipAndCruiserOnly: true);
            // The split into bodies and scrap is only logged in All mode, and it drives selection
            // in the other modes.
            var bodies = all.Where(x => ScrapScanner.IsBody(x.Object)).ToList();
            var scrap = all.Where(x => !ScrapScanner.IsBody(x.Object)).ToList();

            if (mode == Mode.All)
            {
                Plugin.Logger?.LogInfo($"[Sell] bodies={bodies.Count} scrap={scrap.Count} target=all");
                if (all.Count == 0)
                {
                    ChatUtil.Send("Nothing sellable on ship or cruiser.");
                    return;
                }
                SellChosen(all);
                return;
            }

            // The target is expressed in raw scrap value, before the buying rate is applied.
            int targetRaw = ComputeTargetRaw(mode, amount);
            Plugin.Logger?.LogInfo($"[Sell] bodies={bodies.Count} scrap={scrap.Count} target={targetRaw}");
            if (targetRaw <= 0)
            {
                ChatUtil.Send(mode == Mode.Quota ? "Quota already met." : "Invalid sell amount.");
                return;
            }

            var chosen = SelectForTarget(bodies, scrap, targetRaw);
            int chosenTotal = chosen.Sum(x => x.Value);
            if (chosenTotal < targetRaw)
            {
                // Rescans with exclusions off. If that larger pool could reach the target, the
                // shortfall is blamed on exclusions, and the partial choice is still sold when it
                // is worth anything.
                int looseLimit = ComputeAchievableRaw(bodies, scrap, targetRaw, applyExclusions: false);
                if (looseLimit >= targetRaw)
                {
                    if (chosenTotal > 0)
                    {
                        ChatUtil.Send($"Target ${targetRaw} — best achievable is ${chosenTotal} with current exclusions "
                            + $"({ExclusionList.Count} item types excluded).");
                        SellChosen(chosen);
                        return;
                    }
                    ChatUtil.Send($"Target ${targetRaw} — nothing sellable with current exclusions "
                            + $"({ExclusionList.Count} item types excluded).");
                    return;
                }
                // When even the unfiltered pool is short, nothing is sold, even if chosenTotal is
                // positive.
                ChatUtil.Send($"Not enough scrap (have {chosenTotal} raw value, need {targetRaw}).");
            }
            else
                SellChosen(chosen);
        }

        internal static void ExecuteByName(string query)
        {
            try
            {
                if (!DeskHelper.HasSellDesk())
                {
                    ChatUtil.Send("No sell desk here — land at the Company first.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(query))
                {
                    ChatUtil.Send("Usage: /sell <item name> [count|all]  (e.g. /sell gold 1, /sell bodies all)");
                    return;
                }

                string[] words = query.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                int countLimit = int.MaxValue;
                string namePart = query.Trim();

                // The last word is read as a count only when there are at least two words: "all"
                // or a positive integer is stripped from the name, and anything else, such as "0",
                // stays part of it. Example: "gold bar 2" gives the name "gold bar" and a limit of
                // 2.
                if (words.Length >= 2)
                {
                    string tail = words[words.Length - 1].ToLowerInvariant();
                    if (tail == "all") { countLimit = int.MaxValue; namePart = string.Join(" ", words, 0, words.Length - 1); }
                    else if (int.TryParse(tail, out int count) && count > 0) { countLimit = count; namePart = string.Join(" ", words, 0, words.Length - 1); }
                }

                // The alias is applied before the refusal checks, so both checks see the resolved
                // name.
                namePart = ItemNameResolver.ApplyAlias(namePart);

                if (TryGetGearRefusal(namePart, out string gearName))
                {
                    ChatUtil.Send(gearName + " is on the gear list — /gear remove " + gearName + " to sell it.");
                    return;
                }

                if (TryGetExcludedRefusal(namePart, out string excludedName))
                {
                    ChatUtil.Send(excludedName + " is excluded from selling. Run /sell include " + excludedName + " first.");
                    return;
                }

                // Spaces are stripped and letters lowercased on both sides, so "goldbar" matches
                // an item named "Gold Bar".
                string norm = namePart.Replace(" ", string.Empty).ToLowerInvariant();
                // Body aliases select items by IsBody rather than by name.
                bool bodyAlias = norm == "body" || norm == "bodies" || norm == "corpse" || norm == "corpses";

                var all = ScrapScanner.ScanAll(shipAndCruiserOnly: true);
                var matches = (bodyAlias
                    ? all.Where(x => ScrapScanner.IsBody(x.Object))
                    : all.Where(x => x.Object != null && x.Object.itemProperties != null &&
                        !string.IsNullOrEmpty(x.Object.itemProperties.itemName) &&
                        x.Object.itemProperties.itemName.Replace(" ", string.Empty).ToLowerInvariant().Contains(norm))).ToList();

                if (matches.Count == 0)
                {
                    if (TryGetGearRefusal(namePart, out gearName))
                    {
                        ChatUtil.Send(gearName + " is on the gear list — /gear remove " + gearName + " to sell it.");
                        return;
                    }
                    if (TryGetExcludedRefusal(namePart, out excludedName))
                    {
                        ChatUtil.Send(excludedName + " is excluded from selling. Run /sell include " + excludedName + " first.");
                        return;
                    }
                    ChatUtil.Send("No items matching \"" + namePart + "\".");
                    return;
                }

                // Cheapest matches go first; with no count, Take(int.MaxValue) keeps them all.
                var chosen = matches.OrderBy(x => x.Value).Take(countLimit).ToList();
                DeskHelper.DepositAndSell(chosen);
            }
            catch (System.Exception e)
            {
                // Failures are logged only, and no chat message is sent.
                Plugin.Logger.LogError($"[SellByName] {e}");
            }
        }

        /// <summary>
        /// Refuses only when every item type the resolver matches is gear; one gear match plus one
        /// other match returns false. When the resolver matches nothing, the check falls back to
        /// gear entries whose space-free name contains the query or is contained in it, and refuses
        /// only if exactly one entry qualifies.
        /// </summary>
        private static bool TryGetGearRefusal(string namePart, out string gearName)
        {
            gearName = null;
            var matchingTypes = ItemNameResolver.FindMatchingTypes(namePart);
            if (matchingTypes.Count > 0)
            {
                var gearMatches = matchingTypes.Where(GearList.Contains).ToList();
                if (gearMatches.Count > 0 && gearMatches.Count == matchingTypes.Count)
                {
                    gearName = gearMatches[0];
                    return true;
                }
                return false;
            }

            string norm = namePart.Replace(" ", string.Empty).ToLowerInvariant();
            var gearSubstring = GearList.All.Where(g =>
                g.Replace(" ", string.Empty).Contains(norm) ||
                norm.Contains(g.Replace(" ", string.Empty))).ToList();
            if (gearSubstring.Count == 1) { gearName = gearSubstring[0]; return true; }
            return false;
        }

        private static bool TryGetExcludedRefusal(string namePart, out string excludedName)
        {
            excludedName = null;
            var matchingTypes = ItemNameResolver.FindMatchingTypes(namePart);
            if (matchingTypes.Count > 0)
            {
                var excluded = matchingTypes.Where(ExclusionList.Contains).ToList();
                if (excluded.Count > 0 && excluded.Count == matchingTypes.Count)
                {
                    excludedName = excluded[0];
                    return true;
                }
            }

            string norm = namePart.Replace(" ", string.Empty).ToLowerInvariant();
            var substring = ExclusionList.All.Where(e =>
                e.Replace(" ", string.Empty).Contains(norm) ||
                norm.Contains(e.Replace(" ", string.Empty))).ToList();
            // The substring fallback applies only when the resolver matched no types, so a partly
            // excluded set of resolved types is never refused.
            if (substring.Count == 1 && matchingTypes.Count == 0) { excludedName = substring[0]; return true; }
            return false;
        }

        /// <summary>
        /// Returns the selected total when it reaches the target, and otherwise the value of the
        /// whole pool, so the caller compares the result against the target either way. With
        /// exclusions off, the passed lists are replaced by a fresh scan.
        /// </summary>
        private static int ComputeAchievableRaw(List<ScrapItem> bodies, List<ScrapItem> scrap, int targetRaw, bool applyExclusions)
        {
            if (!applyExclusions)
            {
                var unfiltered = ScrapScanner.ScanAll(shipAndCruiserOnly: true, applyExclusions: false);
                bodies = unfiltered.Where(x => ScrapScanner.IsBody(x.Object)).ToList();
                scrap = unfiltered.Where(x => !ScrapScanner.IsBody(x.Object)).ToList();
            }
            var chosen = SelectForTarget(bodies, scrap, targetRaw);
            int got = chosen.Sum(x => x.Value);
            if (got >= targetRaw) return got;
            return bodies.Sum(x => x.Value) + scrap.Sum(x => x.Value);
        }

        /// <summary>
        /// Divides credits by the buying rate, which is floored at 0.01 and defaults to 1 without
        /// StartOfRound, then raises raw until the truncated payout reaches the amount. Example:
        /// 100 credits at rate 0.3 gives CeilToInt(333.3) = 334, and (int)(334 * 0.3) = 100, so 334
        /// stands. An amount of zero or less gives a result of zero or less, which Execute rejects.
        /// </summary>
        private static int ComputeTargetRaw(Mode mode, int amount)
        {
            if (mode == Mode.Quota) amount = QuotaInfo.Remaining;
            float rate = StartOfRound.Instance != null ? Mathf.Max(0.01f, StartOfRound.Instance.companyBuyingRate) : 1f;
            int raw = Mathf.CeilToInt(amount / rate);
            while ((int)(raw * rate) < amount) raw++;
            return raw;
        }

        /// <summary>
        /// All bodies are included first even when they overshoot, and scrap is added only to cover
        /// what remains.
        /// </summary>
        private static List<ScrapItem> SelectForTarget(List<ScrapItem> bodies, List<ScrapItem> scrap, int targetRaw)
        {
            var chosen = new List<ScrapItem>(bodies);
            int bodyTotal = chosen.Sum(x => x.Value);
            if (bodyTotal >= targetRaw) return chosen;

            int remaining = targetRaw - bodyTotal;
            chosen.AddRange(ClosestAtOrAbove(scrap, remaining));
            return chosen;
        }

        /// <summary>
        /// Returns a scrap subset whose sum is the smallest reachable value at or above target,
        /// found with a 0/1 subset-sum table. The table only needs to reach target + maxVal: in a
        /// minimal covering subset, dropping any item falls below target, so its sum is under
        /// target plus that item's value.
        /// </summary>
        private static List<ScrapItem> ClosestAtOrAbove(List<ScrapItem> scrap, int target)
        {
            var result = new List<ScrapItem>();
            if (target <= 0) return result;

            int maxVal = 0;
            foreach (var s in scrap) if (s.Value > maxVal) maxVal = s.Value;
            if (maxVal <= 0) return result;

            int limit = target + maxVal;
            bool[] dp = new bool[limit + 1];
            int[] prev = new int[limit + 1];
            int[] via = new int[limit + 1];
            dp[0] = true;
            for (int j = 0; j <= limit; j++) { prev[j] = -1; via[j] = -1; }

            for (int i = 0; i < scrap.Count; i++)
            {
                int v = scrap[i].Value;
                if (v <= 0) continue;
                // j runs downward so each item is used at most once. For each sum, prev and via
                // record the earlier sum and the item that first reached it, and the !dp check
                // keeps that first path.
                for (int j = limit - v; j >= 0; j--)
                {
                    if (dp[j] && !dp[j + v])
                    {
                        dp[j + v] = true;
                        prev[j + v] = j;
                        via[j + v] = i;
                    }
                }
            }

            int best = -1;
            for (int s = target; s <= limit; s++)
                if (dp[s]) { best = s; break; }

            // When no sum at or above target is reachable, the positive values total less than
            // target, so all scrap is returned.
            if (best < 0)
            {
                result.AddRange(scrap);
                return result;
            }

            int cur = best;
            // Walks back from the best sum to zero. Example: values 30, 50 and 80 with target 90
            // give a best of 110, reached by item 2 (80) from 30, which item 0 reached from 0.
            while (cur > 0 && via[cur] >= 0)
            {
                result.Add(scrap[via[cur]]);
                cur = prev[cur];
            }
            return result;
        }

        private static void SellChosen(List<ScrapItem> chosen)
        {
            DeskHelper.DepositAndSell(chosen);
        }
    }
}
