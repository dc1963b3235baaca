/*
 * Holds stateless helpers that take plain ints and flags, so they can be exercised without game
 * objects. The queue helpers treat ids as multisets. SelectToSpawn picks which bought ids are
 * present in the newly appended tail of the queue. ApplyRemoval rebuilds the queue after spawning
 * and reuses SelectToSpawn to cap how many entries it may remove. AdjustInFlightCount lowers a
 * count by what was spawned.
 */
using System;
using System.Collections.Generic;

namespace SimpleSell.Core
{
    // Pure decision helpers for `/fastbuy`: command parsing, redirect gating, and working out
    // which appended queue entries belong to a bought cart.
    internal static class FastBuyLogic
    {
        internal enum Place { Orbit, Company, Elsewhere }
        internal enum SwitchParse { Status, On, Off, Invalid }

        internal const int CreditDelta = 0;
        internal const bool ClientAnnounceRequiredForVisibility = false;
        internal const int VisibilityDelayFrames = 0;

        // Counts as replicated only for a non-zero network id whose parent has replicated.
        internal static bool CountsAsReplicated(ulong networkObjectId, bool parentReplicated)
        {
            return networkObjectId != 0 && parentReplicated;
        }

        internal static Place ClassifyPlace(bool inShipPhase, bool atCompany)
        {
            if (inShipPhase) return Place.Orbit;
            if (atCompany) return Place.Company;
            return Place.Elsewhere;
        }

        /// <summary>
        /// Redirects only when enabled, not in a tournament, not a vehicle purchase, with at least
        /// one item, and while in orbit or at the company.
        /// </summary>
        internal static bool ShouldRedirect(bool enabled, bool tournament, Place place, bool vehiclePurchase, int boughtCount)
        {
            if (!enabled || tournament || vehiclePurchase || boughtCount <= 0) return false;
            return place == Place.Orbit || place == Place.Company;
        }

        // The cruiser is unchanged: it keeps the dropship, as ShouldRedirect rules for a vehicle.
        internal static bool ShouldRedirectVehicle(bool enabled, bool tournament, Place place)
            => ShouldRedirect(enabled, tournament, place, vehiclePurchase: true, boughtCount: 1);

        // Parse/validate only.
        internal static bool TryParseCommand(string[] parts, out SwitchParse parsed)
        {
            // Returns false only when the words are not a fastbuy command. A recognised command
            // with bad arguments returns true with Invalid. For example, "fastbuy maybe" and
            // "fastbuy on x" both give Invalid, while "ss FastBuy OFF" gives Off.
            parsed = SwitchParse.Invalid;
            if (parts == null || parts.Length == 0 || string.IsNullOrEmpty(parts[0])) return false;

            int next;
            string first = parts[0].ToLowerInvariant();
            if (first == "fastbuy") next = 1;
            else if (first == "ss")
            {
                if (parts.Length < 2 || !Eq(parts[1], "fastbuy")) return false;
                next = 2;
            }
            else return false;

            if (parts.Length == next) { parsed = SwitchParse.Status; return true; }
            if (parts.Length != next + 1) return true;
            if (Eq(parts[next], "on")) parsed = SwitchParse.On;
            else if (Eq(parts[next], "off")) parsed = SwitchParse.Off;
            return true;
        }

        // The appended suffix is the last `appended` entries of the queue.
        // An empty bought set selects nothing.
        internal static int[] SelectToSpawn(IReadOnlyList<int> queue, int appended, IReadOnlyList<int> bought)
        {
            if (bought == null || bought.Count == 0 || queue == null || queue.Count == 0) return Array.Empty<int>();
            // The appended count is clamped to the range from 0 to the queue length, for example 9
            // on a 4-entry queue becomes 4.
            appended = Clamp(appended, queue.Count);
            if (appended <= 0) return Array.Empty<int>();

            var suffix = Slice(queue, queue.Count - appended, appended);
            // When the tail is the bought list repeated, the result is one copy of bought, for
            // example tail [5,7,5,7] with bought [5,7] gives [5,7]. Otherwise it is the multiset
            // overlap in bought order, for example bought [5,7,9] with tail [7,5] gives [5,7].
            if (IsRepetition(suffix, bought, out _)) return Copy(bought);
            return Intersect(bought, suffix);
        }

        // Queue heal: removes successfully spawned bought items from the appended suffix and keeps
        // everything before the suffix untouched.
        internal static List<int> ApplyRemoval(IReadOnlyList<int> queue, int appended, IReadOnlyList<int> bought, IReadOnlyList<int> spawnedOk)
        {
            // Works on a copy, so the caller's queue is never modified.
            var result = queue == null ? new List<int>() : new List<int>(queue);
            if (bought == null || bought.Count == 0) return result;
            appended = Clamp(appended, result.Count);
            if (appended <= 0) return result;

            int prefixCount = result.Count - appended;
            var prefix = result.GetRange(0, prefixCount);
            var suffix = result.GetRange(prefixCount, appended);
            // Removals per id are the spawned counts capped by what SelectToSpawn chose. Spawn
            // reports beyond that remove nothing.
            var allowed = Cap(CountOf(spawnedOk), CountOf(SelectToSpawn(result, appended, bought)));

            // In the repeated case, the whole tail is replaced by the bought items that did not
            // spawn. For example, queue [1,5,7,5,7], appended 4, bought [5,7] and spawnedOk [5]
            // gives [1,7].
            if (IsRepetition(suffix, bought, out _))
            {
                foreach (int item in bought)
                {
                    if (allowed.TryGetValue(item, out int have) && have > 0) allowed[item] = have - 1;
                    else prefix.Add(item);
                }
                return prefix;
            }

            // Walking backwards removes the latest matching entries first and keeps RemoveAt from
            // shifting indexes not yet visited.
            for (int i = suffix.Count - 1; i >= 0; i--)
            {
                int item = suffix[i];
                if (allowed.TryGetValue(item, out int have) && have > 0)
                {
                    allowed[item] = have - 1;
                    suffix.RemoveAt(i);
                }
            }
            prefix.AddRange(suffix);
            return prefix;
        }

        // Subtract the spawned count, floored at 0.
        internal static int AdjustInFlightCount(int countAfterVanilla, int spawnedCount)
        {
            // Negative inputs are treated as 0, for example 3 after vanilla with 5 spawned gives
            // 0.
            if (countAfterVanilla < 0) countAfterVanilla = 0;
            if (spawnedCount <= 0) return countAfterVanilla;
            int adjusted = countAfterVanilla - spawnedCount;
            return adjusted >= 0 ? adjusted : 0;
        }

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        private static int Clamp(int appended, int count) => appended < 0 ? 0 : appended > count ? count : appended;

        private static List<int> Slice(IReadOnlyList<int> src, int start, int length)
        {
            var result = new List<int>(length);
            for (int i = 0; i < length; i++) result.Add(src[start + i]);
            return result;
        }

        private static int[] Copy(IReadOnlyList<int> src)
        {
            var result = new int[src.Count];
            for (int i = 0; i < src.Count; i++) result[i] = src[i];
            return result;
        }

        private static int[] Intersect(IReadOnlyList<int> bought, IReadOnlyList<int> suffix)
        {
            var pool = CountOf(suffix);
            var kept = new List<int>();
            foreach (int item in bought)
            {
                if (pool.TryGetValue(item, out int have) && have > 0)
                {
                    pool[item] = have - 1;
                    kept.Add(item);
                }
            }
            return kept.ToArray();
        }

        // True when the suffix is the bought list repeated a whole number of times.
        private static bool IsRepetition(IReadOnlyList<int> suffix, IReadOnlyList<int> bought, out int copies)
        {
            copies = 0;
            if (bought == null || bought.Count == 0 || suffix == null || suffix.Count == 0) return false;
            // The tail length must be an exact multiple of the bought count, so a tail of 3
            // against 2 bought is never a repetition.
            if (suffix.Count % bought.Count != 0) return false;

            copies = suffix.Count / bought.Count;
            for (int i = 0; i < suffix.Count; i++)
            {
                if (suffix[i] != bought[i % bought.Count])
                {
                    copies = 0;
                    return false;
                }
            }
            return copies >= 1;
        }

        private static Dictionary<int, int> CountOf(IReadOnlyList<int> ids)
        {
            var map = new Dictionary<int, int>();
            if (ids == null) return map;
            foreach (int id in ids)
            {
                map.TryGetValue(id, out int have);
                map[id] = have + 1;
            }
            return map;
        }

        /// <summary>
        /// Negative used counts become 0, each count is limited to the allowed count, and ids left
        /// at 0 are omitted.
        /// </summary>
        private static Dictionary<int, int> Cap(Dictionary<int, int> used, Dictionary<int, int> allowed)
        {
            var result = new Dictionary<int, int>();
            if (used == null) return result;
            foreach (var pair in used)
            {
                allowed.TryGetValue(pair.Key, out int allowedCount);
                int capped = pair.Value < 0 ? 0 : pair.Value;
                if (capped > allowedCount) capped = allowedCount;
                if (capped > 0) result[pair.Key] = capped;
            }
            return result;
        }
    }
}
