/*
 * Keeps the comma-separated ModConfig.GearItems value as a lowercase set, parsed on first use.
 * Contains ignores case and returns false for null or empty names. Add and Remove save the sorted,
 * deduplicated list only when the set changed. Nothing in this class clears _set, so the config is
 * parsed only once per session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimpleSell.Core
{
    internal static class GearList
    {
        private static HashSet<string> _set;

        internal static IReadOnlyCollection<string> All => Load();
        internal static int Count => Load().Count;

        private static HashSet<string> Load()
        {
            if (_set != null) return _set;
            _set = new HashSet<string>(
                ModConfig.GearItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim().ToLowerInvariant()));
            return _set;
        }

        internal static bool Contains(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return false;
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

        private static void Save()
        {
            // Saving writes the whole cached set back, replacing the previous config text.
            ModConfig.GearItems.Value = string.Join(",", Load().OrderBy(s => s));
        }
    }
}
