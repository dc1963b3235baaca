using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SimpleSell.Core
{
    // Named /buy lists: name => order code. File: "<name>=<order code>" per line, '#' lines ignored,
    // invalid lines skipped.
    internal static class FavoriteOrders
    {
        // Lowercase, digits, '_' or '-'; max 24 (lookup is case-insensitive on lowercase).
        private static readonly Regex NameRx = new Regex("^[a-z0-9_\\-]{1,24}$", RegexOptions.CultureInvariant);

        private static Dictionary<string, string> _cache;

        internal static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "SimpleSell.favorites.txt");

        internal static bool ValidName(string name) => name != null && NameRx.IsMatch(name);

        private static Dictionary<string, string> Load()
        {
            if (_cache != null) return _cache;
            _cache = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' or with one in first position, since the name
                        // would be empty.
                        if (eq <= 0) continue;
                        string name = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string code = line.Substring(eq + 1).Trim();
                        // A later line with the same name overwrites an earlier one, and invalid
                        // names or empty codes are dropped quietly.
                        if (ValidName(name) && code.Length > 0) _cache[name] = code;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("[Favorites] load: " + ex.Message);
                // A failed read is not kept: the next call reads the file again, and Save never
                // rewrites the file from what this one got.
                var partial = _cache;
                _cache = null;
                return partial;
            }
            return _cache;
        }

        private static void Save()
        {
            if (_cache == null) return; // the file couldn't be read, so it is left as it is
            try
            {
                var lines = new List<string> { "# SimpleSell /buy favourites: name=order code. Edit while the game is closed." };
                lines.AddRange(Load().OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
                // Rewrites the whole file from the cache, sorted by name, so comments other than
                // the header and any skipped lines are lost.
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception ex) { Plugin.Logger.LogError("[Favorites] save: " + ex.Message); }
        }

        internal static bool TryGet(string name, out string code)
        {
            return Load().TryGetValue((name ?? "").ToLowerInvariant(), out code);
        }

        internal static IEnumerable<KeyValuePair<string, string>> All() => Load().OrderBy(p => p.Key);

        internal static void Set(string name, string code)
        {
            // The name is not validated here, so callers must check ValidName first or it may be
            // saved in a form Load later skips.
            Load()[name.ToLowerInvariant()] = code;
            Save();
        }

        internal static bool Remove(string name)
        {
            bool removed = Load().Remove((name ?? "").ToLowerInvariant());
            if (removed) Save();
            return removed;
        }
    }
}
