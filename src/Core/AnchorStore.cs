using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SimpleSell.Core
{
    /// <summary>One remembered resting spot for an item.</summary>
    internal sealed class ItemAnchor
    {
        internal string ItemName;
        internal ScrapLocation Loc;
        internal Vector3 LocalPos;
        internal bool Stack;
        /// <summary>Set when the anchor was saved with the "exact" flag.</summary>
        internal bool Exact;
    }

    /// <summary>
    /// Named item anchors, kept in one config string. Entries are separated by ';'
    /// and shaped "name|ship or cruiser|x,y,z|pile or stack", optionally followed
    /// by "|exact"; they are looked up by lower-cased item name.
    /// </summary>
    internal sealed class AnchorStore
    {
        internal static readonly AnchorStore Equipment = new AnchorStore(() => ModConfig.EquipItemAnchors);
        internal static readonly AnchorStore Scrap = new AnchorStore(() => ModConfig.ScrapItemAnchors);

        private readonly System.Func<ConfigEntry<string>> _entry;
        /// <summary>
        /// Parsed once and cached; later edits to the config string outside Set or Remove are not
        /// picked up.
        /// </summary>
        private Dictionary<string, ItemAnchor> _map;

        private AnchorStore(System.Func<ConfigEntry<string>> entry) { _entry = entry; }

        internal IReadOnlyCollection<ItemAnchor> All => Load().Values.ToList();

        private Dictionary<string, ItemAnchor> Load()
        {
            if (_map != null) return _map;
            _map = new Dictionary<string, ItemAnchor>();
            try
            {
                foreach (string line in _entry().Value.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    // A hand-edited or stale shape must not half-load — require
                    // four or five fields.
                    string[] p = line.Split('|');
                    // Lines with fewer than four or more than five fields are skipped, as is one
                    // with a blank name or an unparsable position.
                    if (p.Length < 4 || p.Length > 5) continue;
                    string name = p[0].Trim(); if (name.Length == 0) continue;
                    Vector3 pos;
                    if (!TryParseVec3(p[2], out pos)) continue;
                    // A later duplicate name, in any case, overwrites the earlier one.
                    _map[name.ToLowerInvariant()] = new ItemAnchor
                    {
                        ItemName = name,
                        Loc = p[1].Trim().ToLowerInvariant() == "cruiser" ? ScrapLocation.Cruiser : ScrapLocation.Ship,
                        LocalPos = pos,
                        Stack = p[3].Trim().ToLowerInvariant() == "stack",
                        Exact = p.Length >= 5 && p[4].Trim().ToLowerInvariant() == "exact"
                    };
                }
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"[AnchorStore] {ex}"); }
            // After a parse exception, entries read before the failure stay loaded.
            return _map;
        }

        internal ItemAnchor Get(string itemName)
        {
            ItemAnchor a;
            return !string.IsNullOrEmpty(itemName) && Load().TryGetValue(itemName.ToLowerInvariant(), out a) ? a : null;
        }

        internal void Set(ItemAnchor anchor)
        {
            Load()[anchor.ItemName.ToLowerInvariant()] = anchor;
            Save();
        }

        internal bool Remove(string itemName)
        {
            bool hit = Load().Remove(itemName.ToLowerInvariant());
            if (hit) Save();
            return hit;
        }

        /// <summary>
        /// Written sorted by name, so the same anchors always produce the same string.
        /// </summary>
        private void Save() =>
            // Stable name order.
            _entry().Value = string.Join(";", Load().Values.OrderBy(a => a.ItemName)
                .Select(a => a.ItemName + "|" + (a.Loc == ScrapLocation.Cruiser ? "cruiser" : "ship") + "|" +
                    FormatVec3(a.LocalPos) + "|" + (a.Stack ? "stack" : "pile") +
                    (a.Exact ? "|exact" : "")));

        /// <summary>
        /// Invariant culture so a comma decimal separator cannot break the "x,y,z" split; at most
        /// two decimals, e.g. 1.234 is stored as 1.23.
        /// </summary>
        internal static string FormatVec3(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##}", v.x, v.y, v.z);

        internal static bool TryParseVec3(string s, out Vector3 v)
        {
            v = Vector3.zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string[] p = s.Split(',');
            if (p.Length != 3) return false;
            float x, y, z;
            if (float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            { v = new Vector3(x, y, z); return true; }
            return false;
        }
    }
}
