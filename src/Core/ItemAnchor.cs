using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SimpleSell.Core;

/// <summary>
/// A remembered position for an item, so re-buying it can place it where that item was last parked.
/// The stored position is the item's localPosition, together with whether it was on the ship or the cruiser.
/// </summary>
internal sealed class ItemAnchor
{
    internal string ItemName;
    internal ScrapLocation Loc;
    internal Vector3 LocalPos;
    /// <summary>
    /// Set when the park site overlapped other scrap: the stored slot is a stack, not necessarily a free one.
    /// </summary>
    internal bool Stack;
    /// <summary>
    /// Pin the exact slot.
    /// </summary>
    internal bool Exact;
}

/// <summary>
/// Persistent spot memory, one instance per pool: <see cref="Equipment"/> and <see cref="Scrap"/>, each
/// backed by its own config entry.
///
/// Keyed by item display name, case-insensitive. Records are loaded once and written back to the config
/// entry on every change.
/// </summary>
internal sealed class AnchorStore
{
    private readonly System.Func<ConfigEntry<string>> _entry;

    private AnchorStore(System.Func<ConfigEntry<string>> entry)
    {
        _entry = entry;
    }

    /// <summary>Every stored record (read-only snapshot).</summary>
    internal IReadOnlyCollection<ItemAnchor> All => Load().Values.ToList();

    /// <summary>
    /// Parsed from config once and then cached, so later edits to the config entry are not re-read.
    /// If parsing throws, the records read up to that point are kept.
    /// </summary>
    private Dictionary<string, ItemAnchor> Load()
    {
        if (_map != null)
        {
            return _map;
        }
        _map = new Dictionary<string, ItemAnchor>();
        try
        {
            foreach (string entry in _entry().Value.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('|');
                // Record layout is name|ship-or-cruiser|x,y,z|stack-or-pile with an optional
                // |exact, for example "Shovel|ship|1.5,0.2,-3|pile". Malformed records are
                // skipped.
                if ((parts.Length != 4 && parts.Length != 5) ||
                    !TryParseVec3(parts[2], out Vector3 pos))
                {
                    continue;
                }
                string name = parts[0].Trim();
                if (name.Length == 0) continue;
                // Keys are lowercased. A later record with the same name replaces an earlier one.
                _map[name.ToLowerInvariant()] = new ItemAnchor
                {
                    ItemName = name,
                    Loc = parts[1].Trim().ToLowerInvariant() == "cruiser" ? ScrapLocation.Cruiser : ScrapLocation.Ship,
                    LocalPos = pos,
                    Stack = parts[3].Trim().ToLowerInvariant() == "stack",
                    Exact = parts.Length == 5 && parts[4].Trim().ToLowerInvariant() == "exact"
                };
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[AnchorStore] {e}");
        }
        return _map;
    }

    internal ItemAnchor Get(string itemName)
    {
        return string.IsNullOrEmpty(itemName)
            ? null
            : Load().TryGetValue(itemName.ToLowerInvariant(), out ItemAnchor anchor) ? anchor : null;
    }

    internal void Set(ItemAnchor anchor)
    {
        Load()[anchor.ItemName.ToLowerInvariant()] = anchor;
        Save();
    }

    /// <summary>Drop a stored spot. True if one existed.</summary>
    internal bool Remove(string itemName)
    {
        bool removed = Load().Remove(itemName.ToLowerInvariant());
        if (removed)
        {
            Save();
        }
        return removed;
    }

    private void Save()
    {
        // Written in name order, so the same records always save as the same string.
        _entry().Value = string.Join(";", Load().Values.OrderBy(a => a.ItemName)
            .Select(a => a.ItemName + "|" + (a.Loc == ScrapLocation.Cruiser ? "cruiser" : "ship") + "|" + FormatVec3(a.LocalPos)
                         + "|" + (a.Stack ? "stack" : "pile") + (a.Exact ? "|exact" : "")));
    }

    /// <summary>
    /// Compact three-number form ("x,y,z") with two decimals; InvariantCulture keeps the comma
    /// safe regardless of locale.
    /// </summary>
    internal static string FormatVec3(Vector3 v)
    {
        // "0.##" rounds to two decimals and drops trailing zeros, so 1.50 becomes "1.5" and 2.004
        // becomes "2". Saved spots lose precision beyond that.
        return System.FormattableString.Invariant($"{v.x:0.##},{v.y:0.##},{v.z:0.##}");
    }

    /// <summary>
    /// Parses "x,y,z"; spaces around the numbers are allowed.
    /// </summary>
    internal static bool TryParseVec3(string s, out Vector3 v)
    {
        v = Vector3.zero;
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }
        // Exactly three parts are required. The invariant format keeps the decimal point from
        // colliding with the separating comma.
        string[] coords = s.Split(',');
        if (coords.Length != 3)
        {
            return false;
        }
        if (float.TryParse(coords[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(coords[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            && float.TryParse(coords[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
        {
            v = new Vector3(x, y, z);
            return true;
        }
        return false;
    }

    private Dictionary<string, ItemAnchor> _map;

    internal static readonly AnchorStore Equipment = new AnchorStore(() => ModConfig.EquipItemAnchors);
    internal static readonly AnchorStore Scrap = new AnchorStore(() => ModConfig.ScrapItemAnchors);
}
