/*
 * Caches the comma-separated ModConfig.ExcludedItems value as a lowercase set, built on first use.
 * Add and Remove write the sorted list back only when the set actually changed. Reload drops the
 * cache so the config is parsed again.
 */
using System.Collections.Generic;
using System.Linq;

namespace SimpleSell.Core
{
    internal static class ExclusionList
    {
        private static HashSet<string> _set;

        internal static IReadOnlyCollection<string> All => Load();
        internal static int Count => Load().Count;

        private static HashSet<string> Load()
        {
            // Entries are trimmed and lowercased, and duplicates differing only in case collapse
            // into one.
            if (_set != null) return _set;
            // Culture-invariant lowercasing.
            _set = new HashSet<string>(
                ModConfig.ExcludedItems.Value.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim().ToLowerInvariant()));
            return _set;
        }

        internal static bool Contains(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return false;
            // Null or empty names are never excluded, and matching ignores case.
            return Load().Contains(itemName.ToLowerInvariant());
        }

        internal static bool Add(string canonicalName)
        {
            bool added = Load().Add(canonicalName.ToLowerInvariant());
            if (added) Save();
            return added;
        }

        internal static bool Remove(string canonicalName)
        {
            bool removed = Load().Remove(canonicalName.ToLowerInvariant());
            if (removed) Save();
            return removed;
        }

        internal static void Reload()
        {
            _set = null;
            Load();
        }

        private static void Save()
        {
            var set = Load();
            // Saving rewrites the whole config value from the cached set, so the entries come out
            // sorted and deduplicated.
            ModConfig.ExcludedItems.Value = string.Join(",", set.OrderBy(s => s));
        }
    }
}
