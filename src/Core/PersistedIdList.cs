/*
 * Keeps a set of SteamIds with display names that is read once from a string config entry and
 * written back to it on every change. Load parses the entry into a dictionary the first time
 * anything asks, then caches it. All later reads and edits use that cached map, and Add and Remove
 * rewrite the whole entry through Save. There is one shared instance per config entry, so every
 * caller of a list sees the same map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace SimpleSell.Core;

/// <summary>
/// A SteamId → name map persisted as a config string ("id|name;id|name"):
/// the whitelist and the permanent ban list both survive restarts this way.
/// Edited at runtime (console, lsg, chat); a hand edit of the .cfg while the
/// game runs is overwritten by the next change, so the console commands are
/// the interface.
/// </summary>
internal sealed class PersistedIdList
{
    /// <summary>
    /// Read through a delegate so building the static instances does not touch ModConfig; the entry
    /// is fetched only when the list is loaded or saved.
    /// </summary>
    private readonly Func<ConfigEntry<string>> _entry;
    private Dictionary<ulong, string> _map;

    internal static readonly PersistedIdList Whitelist = new PersistedIdList(() => ModConfig.WhitelistedPlayers);
    internal static readonly PersistedIdList Bans = new PersistedIdList(() => ModConfig.BannedPlayers);

    private PersistedIdList(Func<ConfigEntry<string>> entry)
    {
        _entry = entry;
    }

    internal IReadOnlyDictionary<ulong, string> All => Load();

    internal int Count => Load().Count;

    private Dictionary<ulong, string> Load()
    {
        if (_map != null)
        {
            return _map;
        }

        // The cache is assigned before parsing, so a parse error still leaves a (partial) map, and
        // the config entry is never read again.
        _map = new Dictionary<ulong, string>();
        try
        {
            string raw = _entry().Value ?? "";
            foreach (string part in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split('|');
                // Example: "12|Ann;;0|x;34" gives 12 → Ann and 34 → "?". The empty piece is
                // dropped, id 0 is rejected, and a later duplicate id overwrites an earlier one.
                if (kv.Length >= 1 && ulong.TryParse(kv[0].Trim(), out ulong id) && id != 0)
                {
                    _map[id] = kv.Length >= 2 ? kv[1].Trim() : "?";
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[PersistedIdList] {e}");
        }
        return _map;
    }

    /// <summary>
    /// Id 0 is never listed, and checking it does not load the list.
    /// </summary>
    internal bool Contains(ulong steamId) => steamId != 0 && Load().ContainsKey(steamId);

    internal string NameOf(ulong steamId)
    {
        return Load().TryGetValue(steamId, out string name) ? name : $"steam:{steamId}";
    }

    /// <summary>false when the id was already listed (its name is refreshed).</summary>
    internal bool Add(ulong steamId, string name)
    {
        if (steamId == 0)
        {
            return false;
        }
        var map = Load();
        bool added = !map.ContainsKey(steamId);
        // The list's separators become spaces in the name, so it reads back as one entry.
        map[steamId] = string.IsNullOrWhiteSpace(name) ? "?" : name.Replace(';', ' ').Replace('|', ' ');
        Save();
        return added;
    }

    internal bool Remove(ulong steamId)
    {
        bool removed = Load().Remove(steamId);
        if (removed)
        {
            Save();
        }
        return removed;
    }

    /// <summary>Case-insensitive name matches, plus a run of digits as a SteamId.</summary>
    internal List<KeyValuePair<ulong, string>> Find(string query)
    {
        var found = new List<KeyValuePair<ulong, string>>();
        if (string.IsNullOrWhiteSpace(query))
        {
            return found;
        }
        // A number that is a listed id returns just that entry; a number that is not listed falls
        // through to the name search below.
        if (ulong.TryParse(query.Trim(), out ulong asId) && Load().ContainsKey(asId))
        {
            found.Add(new KeyValuePair<ulong, string>(asId, Load()[asId]));
            return found;
        }
        // Spaces are stripped on both sides and case is ignored, so "big bob" matches both
        // "BigBob" and "Big Bob".
        string wanted = query.Replace(" ", "").ToLowerInvariant();
        foreach (var kv in Load())
        {
            string name = (kv.Value ?? "").Replace(" ", "").ToLowerInvariant();
            if (name.Contains(wanted))
            {
                found.Add(kv);
            }
        }
        return found;
    }

    private void Save()
    {
        // The whole entry is rewritten, sorted by name, so the order of entries in the config file
        // is not kept.
        _entry().Value = string.Join(";", Load().OrderBy(kv => kv.Value).Select(kv => $"{kv.Key}|{kv.Value}"));
    }
}
