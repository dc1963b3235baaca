/*
 * Builds a store catalog from the terminal's "buy" keyword, matches typed names against it, prices
 * entries with the terminal's sale percentages, and buys by driving the terminal's own purchase
 * nodes. GetStore produces the StoreEntry list that Resolve searches and that UnitPrice,
 * SalePercent and Purchase consume, so entries should come from the same Terminal they are later
 * priced and bought on. Helper checks report whether the company desk exists, how many dropship
 * slots remain, and whether a cruiser order can go through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace SimpleSell.Features
{
    // /buy: lists the company store and buys through the terminal's own purchase nodes.
    internal static class BuyService
    {
        // The dropship carries at most this many items.
        internal const int DropshipCapacity = 12;

        /// <summary>
        /// Being at the company is judged only by a DepositItemsDesk existing anywhere in the
        /// scene.
        /// </summary>
        internal static bool AtCompany()
        {
            return UnityEngine.Object.FindObjectOfType<DepositItemsDesk>() != null;
        }

        /// <summary>
        /// Free dropship slots, clamped at zero: with 9 items aboard this gives 12 - 9 = 3, and
        /// with 14 aboard it gives 0 rather than -2; a null terminal also gives 0.
        /// </summary>
        internal static int RemainingDropshipSlots(Terminal terminal)
        {
            if (terminal == null) return 0;
            int left = DropshipCapacity - terminal.numberOfItemsInDropship;
            return left >= 0 ? left : 0;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets why and returns false: a cruiser
        /// already in the scene, one waiting in the dropship, one being delivered, then any items
        /// still in the dropship. terminal is read without a null check, so it must not be null.
        /// </summary>
        internal static bool VehicleOrderAllowed(Terminal terminal, out string why)
        {
            why = null;
            if (UnityEngine.Object.FindObjectOfType<VehicleController>() != null)
            {
                why = "There's already a cruiser here.";
                return false;
            }
            if (terminal.vehicleInDropship)
            {
                why = "A cruiser is already waiting in the dropship.";
                return false;
            }
            var dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            if (dropship != null && dropship.deliveringVehicle)
            {
                why = "A cruiser is already on its way.";
                return false;
            }
            if (terminal.numberOfItemsInDropship > 0)
            {
                why = $"The dropship still has {terminal.numberOfItemsInDropship} item(s) to deliver; order the cruiser after they arrive.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exceptions from the scene search are logged and turned into null, so callers only need a
        /// null check.
        /// </summary>
        internal static Terminal FindTerminal()
        {
            try
            {
                return UnityEngine.Object.FindObjectOfType<Terminal>();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BuyService.FindTerminal] {ex}");
                return null;
            }
        }

        // One record per buyable item or vehicle. Vehicles' sale index follows the item list.
        internal readonly struct StoreEntry
        {
            /// <summary>
            /// Display name that Resolve matches against: the vehicle display name or the item
            /// name, else the keyword word.
            /// </summary>
            internal readonly string Name;
            internal readonly TerminalNode Node;
            /// <summary>
            /// Index into buyableItemsList for items, but into buyableVehicles when IsVehicle is
            /// set.
            /// </summary>
            internal readonly int ItemIndex;
            internal readonly bool IsVehicle;
            internal readonly int BaseCost;
            /// <summary>
            /// Index into itemSalesPercentages: the item index itself, or item count plus vehicle
            /// index, so with 20 items vehicle 0 reads slot 20.
            /// </summary>
            internal readonly int SaleIndex;
            internal StoreEntry(string name, TerminalNode node, int itemIndex, int baseCost, int saleIndex, bool isVehicle = false)
            {
                Name = name;
                Node = node;
                ItemIndex = itemIndex;
                BaseCost = baseCost;
                SaleIndex = saleIndex;
                IsVehicle = isVehicle;
            }
        }

        /// <summary>
        /// Walks the nouns compatible with the "buy" verb keyword and keeps one entry per distinct
        /// item or vehicle, in keyword order. Missing keyword data gives an empty list, and an
        /// exception part way through is logged and returns the entries collected so far.
        /// </summary>
        internal static List<StoreEntry> GetStore(Terminal terminal)
        {
            var store = new List<StoreEntry>();
            try
            {
                if (terminal?.terminalNodes?.allKeywords == null ||
                    terminal.buyableItemsList == null)
                    return store;
                var buyVerb = System.Linq.Enumerable.FirstOrDefault(terminal.terminalNodes.allKeywords, (TerminalKeyword k) => k != null && k.isVerb && k.word == "buy");
                if (buyVerb?.compatibleNouns == null) return store;
                for (int i = 0; i < buyVerb.compatibleNouns.Length; i++)
                {
                    var noun = buyVerb.compatibleNouns[i];
                    var res = noun.result;
                    if (res == null || noun.noun == null) continue;
                    int itemIndex = res.buyItemIndex;
                    int vehicleIndex = res.buyVehicleIndex;
                    // A noun counts as a vehicle only when its vehicle index lands inside
                    // buyableVehicles; otherwise it falls through to the item-index range check.
                    bool isVehicle = vehicleIndex >= 0 && terminal.buyableVehicles != null && vehicleIndex < terminal.buyableVehicles.Length;
                    // Item indices outside buyableItemsList are skipped, so the later
                    // buyableItemsList[itemIndex] reads stay in bounds.
                    if (!isVehicle && (itemIndex < 0 || itemIndex >= terminal.buyableItemsList.Length)) continue;
                    // Nouns whose node resolves to no purchase node are logged and left out of the
                    // store.
                    var purchase = ResolvePurchaseNode(res);
                    if (purchase == null)
                    {
                        Plugin.Logger.LogWarning(
                            $"[BuyService] no confirm option for '{noun.noun.word}' — skipped.");
                        continue;
                    }
                    if (isVehicle)
                    {
                        var buyable = terminal.buyableVehicles[vehicleIndex];
                        string vehicleName = string.IsNullOrEmpty(buyable?.vehicleDisplayName) ? noun.noun.word : buyable.vehicleDisplayName;
                        // Vehicles are deduplicated by vehicle index, and their base cost comes
                        // from the purchase node's itemCost rather than an item's creditsWorth.
                        if (!store.Exists((StoreEntry x) => x.IsVehicle && x.ItemIndex == vehicleIndex))
                            store.Add(new StoreEntry(vehicleName, purchase, vehicleIndex, purchase.itemCost,
                                terminal.buyableItemsList.Length + vehicleIndex, true));
                        continue;
                    }
                    // A null item slot falls back to the noun's word for the name, and its cost
                    // below falls back to 0.
                    string itemName = terminal.buyableItemsList[itemIndex]?.itemName ?? noun.noun.word;
                    // Several nouns can name the same item; the first one wins.
                    if (store.Exists((StoreEntry x) => !x.IsVehicle && x.ItemIndex == itemIndex))
                    {
                        Plugin.Logger.LogDebug($"[BuyService] '{noun.noun.word}' is another name for {itemName}, skipped.");
                        continue;
                    }
                    store.Add(new StoreEntry(itemName, purchase, itemIndex,
                        terminal.buyableItemsList[itemIndex]?.creditsWorth ?? 0, itemIndex, false));
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[BuyService.GetStore] {ex}"); }
            return store;
        }

        // A confirmation node leads to the real purchase node through its options: the option
        // whose result buys the same item or vehicle, else the one named "confirm".
        internal static TerminalNode ResolvePurchaseNode(TerminalNode node)
        {
            // Null in, null out; a node that is not a confirmation is already the purchase node
            // and comes back unchanged, while a confirmation node without options yields null.
            if (node == null) return null;
            if (!node.isConfirmationNode) return node;
            if (node.terminalOptions == null) return null;
            TerminalNode confirmByName = null;
            // Options are scanned in order: the first result buying the same item or vehicle index
            // returns at once, while only the first option named "confirm" is kept as the
            // fallback. Results that are themselves confirmation nodes are never chosen.
            foreach (var o in node.terminalOptions)
            {
                var result = o?.result;
                if (result == null || result.isConfirmationNode) continue;
                if (result.buyItemIndex >= 0 && result.buyItemIndex == node.buyItemIndex) return result;
                if (result.buyVehicleIndex >= 0 && result.buyVehicleIndex == node.buyVehicleIndex) return result;
                if (confirmByName == null && o.noun != null && o.noun.word == "confirm") confirmByName = result;
            }
            return confirmByName;
        }

        /// <summary>
        /// Price is base cost times the sale percentage, truncated by the int cast: BaseCost 15 at
        /// 70% gives 10.5, returned as 10. An out-of-range SaleIndex means full price, and an
        /// exception is logged and gives 0.
        /// </summary>
        internal static int UnitPrice(Terminal terminal, in StoreEntry entry)
        {
            try
            {
                int percent = 100;
                if (terminal.itemSalesPercentages != null && entry.SaleIndex >= 0 &&
                    entry.SaleIndex < terminal.itemSalesPercentages.Length)
                    percent = terminal.itemSalesPercentages[entry.SaleIndex];
                return (int)(entry.BaseCost * (percent / 100f));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BuyService.UnitPrice] {ex}");
                return 0;
            }
        }

        /// <summary>
        /// Same lookup as UnitPrice without the cost, so 100 means no discount; any failure,
        /// including a null terminal, also reads as 100.
        /// </summary>
        internal static int SalePercent(Terminal terminal, in StoreEntry entry)
        {
            try
            {
                if (terminal.itemSalesPercentages == null || entry.SaleIndex < 0 ||
                    entry.SaleIndex >= terminal.itemSalesPercentages.Length)
                    return 100;
                return terminal.itemSalesPercentages[entry.SaleIndex];
            }
            catch
            {
                return 100;
            }
        }

        /// <summary>
        /// The query is trimmed and lowercased before matching, while error messages quote it as
        /// typed. Returns true with match set only when a tier yields exactly one item or vehicle.
        /// </summary>
        internal static bool Resolve(List<StoreEntry> store, string query,
            out StoreEntry match, out string error)
        {
            match = default;
            error = null;
            string normalized = (query ?? "").Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                error = "Nothing to buy — try /buy list.";
                return false;
            }
            // Tiers win: an EXACT name match first, then a PREFIX match, and only then a
            // plain substring.
            bool decided;
            // Example: with "Flashlight" and "Pro-flashlight" in the store, "flashlight" stops at
            // the exact tier with one hit instead of reaching the substring tier, where both would
            // match and be reported as ambiguous.
            if (TryPick(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(store, (StoreEntry e) => e.Name.ToLowerInvariant() == normalized)), query, out match, out error, out decided))
                return decided;
            if (TryPick(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(store, (StoreEntry e) => e.Name.ToLowerInvariant().StartsWith(normalized))), query, out match, out error, out decided))
                return decided;
            if (TryPick(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(store, (StoreEntry e) => e.Name.ToLowerInvariant().Contains(normalized))), query, out match, out error, out decided))
                return decided;
            error = $"No store item matches '{query}'. /buy list shows what's available.";
            return false;
        }

        // Applies the same/ambiguous rules to one tier's candidates.
        private static bool TryPick(List<StoreEntry> candidates, string query,
            out StoreEntry match, out string error, out bool decided)
        {
            match = default;
            error = null;
            decided = false;
            // The return value means "this tier settled it", and decided carries the answer: no
            // candidates returns false so the next tier runs, one distinct target sets match and
            // decided, and several targets return true with decided false and an ambiguity error.
            if (candidates.Count == 0) return false;
            // Several candidates that share one ItemIndex (and are all items or all vehicles) count
            // as a single match, and the first one is taken.
            if (candidates.Select(e => (e.ItemIndex, e.IsVehicle)).Distinct().Count() == 1)
            {
                match = candidates[0];
                decided = true;
                return true;
            }
            // Duplicate names are removed from the message, while the log records the raw
            // candidate count.
            var names = string.Join(", ", candidates.Select(e => e.Name).Distinct());
            error = $"'{query}' is ambiguous: {names}";
            Plugin.Logger.LogInfo($"[Buy] '{query}' matched {candidates.Count} entries: {names}");
            return true;
        }

        // Buys through the terminal and returns the credits spent.
        internal static int Purchase(Terminal terminal, in StoreEntry entry, int quantity, out int creditsAfter)
        {
            // Credits spent are measured as the drop in groupCredits across the call, so a
            // purchase that leaves credits unchanged reports 0; the same difference is returned
            // after a logged exception.
            int before = terminal.groupCredits;
            creditsAfter = before;
            try
            {
                // The terminal reads the quantity from playerDefinedAmount.
                int prev = terminal.playerDefinedAmount;
                terminal.playerDefinedAmount = quantity;
                // The terminal does the affordability check and the purchase itself; the previous
                // amount is put back afterwards so the terminal's own input value is left as it
                // was.
                terminal.LoadNewNodeIfAffordable(entry.Node);
                terminal.playerDefinedAmount = prev;
                creditsAfter = terminal.groupCredits;
                return before - creditsAfter;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BuyService.Purchase] {ex}");
                creditsAfter = terminal.groupCredits;
                return before - creditsAfter;
            }
        }
    }
}
