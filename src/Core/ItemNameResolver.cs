using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SimpleSell.Core {
    /// <summary>
    /// Maps typed names, including nicknames and plurals, onto item names from the running game's
    /// item list. Every lookup re-reads that list, so results follow whatever items are loaded at
    /// the time.
    /// </summary>
    internal static class ItemNameResolver {

        /// <summary>
        /// Keys are in normalized form (spaces removed, lower case), so "shotgun shells" and
        /// "Shotgun Shells" both hit "shotgunshells".
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string> {
            // "shotgun shell" and "shotgun ammo" both mean the shells
            { "shotgunshell", "Ammo" }, { "shotgunshells", "Ammo" },
            { "shell", "Ammo" }, { "shells", "Ammo" },
            { "shotgunammo", "Ammo" },
            // The double-barrel's real name is "Shotgun", which says nothing
            // about what it is; these are the names people actually use. They
            // are aliases, not renames."Shotgun" still works, as does "ammo".
            { "double-barrel", "Shotgun" }, { "double-barrels", "Shotgun" },
            { "doublebarrel", "Shotgun" }, { "doublebarrels", "Shotgun" },
            { "shotty", "Shotgun" }
        };

        /// <summary>
        /// Ok carries the matched item name, Ambiguous the candidate list, Unknown the lower-cased
        /// query, and Empty carries nothing.
        /// </summary>
        internal readonly struct ResolveResult {
            internal ResultKind Kind { get; }
            internal string Name { get; }
            internal IReadOnlyList<string> Candidates { get; }
            internal ResolveResult(ResultKind kind, string name, IReadOnlyList<string> candidates) {
                Kind = kind; Name = name; Candidates = candidates;
            }
            internal static ResolveResult Empty
                => new ResolveResult(ResultKind.Empty, null, null);
            internal static ResolveResult Ok(string name)
                => new ResolveResult(ResultKind.Ok, name, null);
            internal static ResolveResult Ambiguous(IReadOnlyList<string> candidates)
                => new ResolveResult(ResultKind.Ambiguous, null, candidates);
            internal static ResolveResult Unknown(string raw)
                => new ResolveResult(ResultKind.Unknown, raw, null);
        }

        internal enum ResultKind { Ok, Ambiguous, Unknown, Empty }

        /// <summary>
        /// Joins parts from startIndex on with single spaces and strips one pair of surrounding
        /// quotes. For example ["sell", "\"gold bar\""] from 1 gives "gold bar". An index past the
        /// end gives an empty string.
        /// </summary>
        internal static string JoinName(string[] parts, int startIndex) {
            if (parts == null || startIndex >= parts.Length) {
                return string.Empty;
            }
            string name = string.Join(" ", parts, startIndex, parts.Length - startIndex).Trim();
            // The length check of at least 2 keeps a lone quote character from being read as both
            // the opening and the closing quote.
            if (name.Length >= 2 && name[0] == '"' && name[name.Length - 1] == '"') {
                name = name.Substring(1, name.Length - 2).Trim();
            }
            return name;
        }

        // An alias is only a fallback: if the pack really does have an item the
        // user is asking about, that item wins. A modpack with shotgun shells in it would otherwise be unreachable by that name.
        internal static string ApplyAlias(string query) {
            if (string.IsNullOrWhiteSpace(query)) {
                return query;
            }
            string norm = Normalize(query.Trim());
            if (!Aliases.TryGetValue(norm, out string canonical)) {
                return query;
            }
            List<string> all = GetAllItemNames();
            string singular = Singularize(norm);
            // Both the alias text and its singular are checked, so "shells" is still left alone
            // when the pack has an item named "Shell".
            bool packHasIt = all.Any(n =>
                Normalize(n).Contains(norm) || Normalize(n).Contains(singular));
            if (packHasIt) {
                return query;
            }
            // The alias is only used if its target really exists in the pack. Otherwise the raw
            // query passes through unchanged, and the later lookup reports it as unknown.
            bool validCanonical = all.Any(n =>
                n.Equals(canonical, StringComparison.OrdinalIgnoreCase));
            return validCanonical ? canonical : query;
        }

        /// <summary>
        /// Order matters: an exact case-insensitive name wins first, then a substring match, then a
        /// substring match on the singular. A query of "bar" that matches two names comes back as
        /// Ambiguous, not as the first hit.
        /// </summary>
        internal static ResolveResult Resolve(string input) {
            // Passing the input through JoinName strips surrounding quotes the same way the
            // command parser does.
            string query = ApplyAlias(JoinName(new[] { input }, 0));
            if (string.IsNullOrWhiteSpace(query)) {
                return ResolveResult.Empty;
            }
            List<string> all = GetAllItemNames();
            string exact = all.FirstOrDefault(n =>
                n.Equals(query, StringComparison.OrdinalIgnoreCase));
            if (exact != null) {
                return ResolveResult.Ok(exact);
            }
            string norm = Normalize(query);
            List<string> hits = all
                .Where(n => Normalize(n).Contains(norm))
                .ToList();
            // The singular form is tried only when the plain form has no hits, so "bells" finds
            // "Bell" without widening queries that already matched.
            if (hits.Count == 0) {
                string singular = Singularize(norm);
                if (singular != norm) {
                    hits = all
                        .Where(n => Normalize(n).Contains(singular))
                        .ToList();
                }
            }
            if (hits.Count == 1) {
                return ResolveResult.Ok(hits[0]);
            }
            if (hits.Count > 1) {
                return ResolveResult.Ambiguous(hits);
            }
            // Unknown returns the query after the alias step, in lower case, for display.
            return ResolveResult.Unknown(query.ToLowerInvariant());
        }

        /// <summary>
        /// This is a crude trim, not real plural rules: "boxes" becomes "box", but "shoes" becomes
        /// "sho". The length guards keep very short words such as "es" and "as" intact.
        /// </summary>
        internal static string Singularize(string norm) {
            if (norm.Length > 3 && norm.EndsWith("es")) {
                return norm.Substring(0, norm.Length - 2);
            }
            if (norm.Length > 2 && norm.EndsWith("s")) {
                return norm.Substring(0, norm.Length - 1);
            }
            return norm;
        }

        /// <summary>
        /// Uses the same matching steps as Resolve but returns every hit instead of classifying the
        /// result. An exact match still narrows the list to one.
        /// </summary>
        internal static List<string> FindMatchingTypes(string query) {
            if (string.IsNullOrWhiteSpace(query)) {
                return new List<string>();
            }
            query = ApplyAlias(query);
            List<string> all = GetAllItemNames();
            string exact = all.FirstOrDefault(n =>
                n.Equals(query, StringComparison.OrdinalIgnoreCase));
            if (exact != null) {
                return new List<string> { exact };
            }
            string norm = Normalize(query);
            List<string> hits = all
                .Where(n => Normalize(n).Contains(norm))
                .ToList();
            if (hits.Count == 0) {
                string singular = Singularize(norm);
                if (singular != norm) {
                    hits = all
                        .Where(n => Normalize(n).Contains(singular))
                        .ToList();
                }
            }
            return hits;
        }

        /// <summary>
        /// Returns an empty list, never null, when there is no round or no item list yet, for
        /// example in the main menu. Errors are logged rather than thrown.
        /// </summary>
        private static List<string> GetAllItemNames() {
            var names = new List<string>();
            try {
                var list = StartOfRound.Instance?.allItemsList;
                if (list?.itemsList == null) {
                    return names;
                }
                foreach (Item item in list.itemsList) {
                    if (item != null && !string.IsNullOrEmpty(item.itemName)) {
                        names.Add(item.itemName);
                    }
                }
            } catch (Exception ex) {
                Plugin.Logger.LogError($"[ItemNameResolver] {ex}");
            }
            return names;
        }

        /// <summary>
        /// Returns the first item whose name matches case-insensitively, or null.
        /// </summary>
        internal static Item FindItem(string canonicalName) {
            try {
                var list = StartOfRound.Instance?.allItemsList;
                if (list?.itemsList == null || string.IsNullOrEmpty(canonicalName)) {
                    return null;
                }
                foreach (Item item in list.itemsList) {
                    if (item != null && string.Equals(item.itemName, canonicalName,
                        StringComparison.OrdinalIgnoreCase)) {
                        return item;
                    }
                }
            } catch (Exception ex) {
                Plugin.Logger.LogError($"[ItemNameResolver.FindItem] {ex}");
            }
            return null;
        }

        internal static string NormalizeName(string name) =>
            name.Replace(" ", string.Empty).ToLowerInvariant();

        private static string Normalize(string name) => NormalizeName(name);
    }
}
