/*
 * Handles the /buy and credits chat commands: a request is turned into priced order lines from an
 * order code, a saved favourite or an inline item list. The lines are then checked against the
 * location, cruiser, quantity, dropship-slot and credit rules. The result is held for
 * confirmation, bought at once through BuyService, or, when it exceeds the free dropship slots and
 * batching is enabled, handed to a host-side coroutine. That coroutine checks every half second,
 * waits for each delivery to be opened or to leave, and buys the next slice that fits, charging
 * per slice. All state is static: one pending confirmation, one active batch, and the last bought
 * basket, whose order code a favourite saves.
 */
using SimpleSell.Core;
using SimpleSell.Features;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Commands
{
    // /buy, /buy <item> [qty], /buy confirm. Large orders go out in dropship-sized
    // batches; order codes and favourites reorder a basket.
    internal static class BuyCommands
    {
        /// <summary>
        /// The single running batch, or null when idle. BatchActive and BatchLoop's while condition
        /// both read it, so setting it to null is what ends a run.
        /// </summary>
        private static BatchState _batch;
        /// <summary>
        /// Set together with _pendingLines when an order at or over the confirmation threshold
        /// waits for /buy confirm. Both are cleared as a pair when that order is confirmed or
        /// dropped.
        /// </summary>
        private static bool _hasPending;
        private static List<OrderLine> _pendingLines;
        /// <summary>
        /// Code and receipt text of the last basket actually bought, from a single order or a
        /// batch. /buy save stores this code, so saving is refused until the first successful
        /// purchase.
        /// </summary>
        private static string _lastOrderCode;
        private static string _lastOrderText;

        internal static bool BatchActive => _batch != null;
        /// <summary>
        /// Units still queued across all pending lines of the batch, or 0 when no batch exists.
        /// </summary>
        private static int PendingItems => _batch?.Pending.Sum(l => l.Qty) ?? 0;

        /// <summary>
        /// Adds the batches already sent to the pending units divided by capacity, rounded up by
        /// adding capacity minus one first. With a capacity of 12, 2 sent and 30 queued: 2 + (30 +
        /// 11) / 12 = 5. It is only an estimate, because a slice is smaller than capacity when the
        /// dropship already holds items.
        /// </summary>
        private static int TotalBatchesEstimate()
            => _batch.BatchesSent + (PendingItems + BuyService.DropshipCapacity - 1) / BuyService.DropshipCapacity;

        private static string BatchStatus()
            => _batch != null
                ? $"{_batch.BatchesSent}/{TotalBatchesEstimate()} batches sent, {PendingItems} item(s) still queued"
                : "idle";

        /// <summary>
        /// Called from ExecuteOrder once an order is known to exceed the free slots. The coroutine
        /// does all later buying on this machine's terminal, and CancelReason stops it on any
        /// non-server tick, so a client is refused here before any state is created.
        /// </summary>
        private static void StartBatches(Terminal terminal, List<OrderLine> lines)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                ChatUtil.Send("Only the host can run a batched order.");
                return;
            }

            // Merge duplicate item lines.
            var merged = new List<OrderLine>();
            foreach (var l in lines)
            {
                // Folds a line into an earlier one with the same item index, summing quantities
                // (stun x3 plus stun x2 becomes stun x5). The test is on the line already kept, so
                // nothing is merged into a vehicle line.
                var i = merged.FindIndex(m => m.Entry.ItemIndex == l.Entry.ItemIndex && !m.Entry.IsVehicle);
                if (i >= 0)
                {
                    // OrderLine is a struct, so the copy is changed and then written back;
                    // changing only `existing` would leave the list untouched.
                    var existing = merged[i];
                    existing.Qty += l.Qty;
                    merged[i] = existing;
                }
                else
                {
                    merged.Add(l);
                }
            }

            // The batch is published before the announcement because PendingItems and
            // TotalBatchesEstimate read _batch.
            _batch = new BatchState { Pending = merged };
            int items = PendingItems, credits = merged.Sum(l => l.LineTotal);
            ChatUtil.Send($"Big order: {ReceiptItems(merged)} = {items} items, {credits} credits. "
                          + $"Sending in {TotalBatchesEstimate()} batches of up to {BuyService.DropshipCapacity}; "
                          + "each is charged when sent. /buy cancel stops the rest.");
            Plugin.Logger.LogInfo($"[Buy] batched order started: {ReceiptItems(merged)} ({items} items, {credits} credits)");
            // The coroutine handle is kept so CancelBatches can stop the loop from outside.
            _batch.Routine = CoroutineRunner.Instance.StartCoroutine(BatchLoop());
        }

        private static void CancelBatches(string why, bool announce = true)
        {
            // Does nothing once the run is already over, so cancel paths can overlap.
            if (_batch == null) return;
            var batch = _batch;
            // Cleared before anything else, so BatchActive and BatchLoop's while condition see the
            // run as over even if stopping the coroutine throws.
            _batch = null;
            // Failures while stopping the coroutine are swallowed, so the receipt and message
            // below still happen.
            if (batch.Routine != null) { try { CoroutineRunner.Instance.StopCoroutine(batch.Routine); } catch { /* ignore */ } }
            int left = batch.Pending.Sum(l => l.Qty);
            // Items already bought still become the last order, so they can be saved or reordered
            // by code after a cancel.
            if (batch.Bought.Count > 0) RecordLastOrder(batch.Bought);
            // With units still queued, the message reports what was not charged and what was
            // already spent; with none left, it just closes the run.
            string line = left > 0
                ? $"Batched order stopped: {why} {left} item(s) not ordered (not charged). "
                  + $"{batch.BatchesSent} batch(es) already sent ({batch.SpentTotal} credits)."
                : $"Batched order closed: {why}";
            // announce = false only silences chat; the log line is written either way.
            if (announce) ChatUtil.Send(line);
            Plugin.Logger.LogInfo($"[Buy] {line}");
        }

        // Why the run must stop, or null to keep going.
        private static string CancelReason(Terminal terminal)
        {
            // Checks go from the connection down to the ship's position, and the first failing one
            // names the reason. A client or a manager that has stopped listening ends the run
            // before the game state is even read.
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || !net.IsServer) return "lost host/connection.";
            if (terminal == null) return "terminal gone.";
            var round = StartOfRound.Instance;
            if (round == null) return "game ended.";
            if (round.allPlayersDead) return "everyone is dead.";
            // Don't gamble goods on the dropship: stop at the first sign the ship is leaving.
            if (round.shipIsLeaving) return "the ship is taking off.";
            // Beyond not leaving, the ship must have landed and be out of the ship phase, and
            // BuyService must still report the Company.
            if (round.inShipPhase || !round.shipHasLanded) return "the ship isn't landed at the Company.";
            if (!BuyService.AtCompany()) return "left the Company.";
            return null;
        }

        private static IEnumerator BatchLoop()
        {
            // One WaitForSeconds instance is reused for every pass of the loop.
            var wait = new WaitForSeconds(0.5f);
            // The loop ends as soon as _batch becomes null, whether BatchStep finished the run or
            // a /buy cancel cleared it.
            while (_batch != null)
            {
                // The terminal is looked up again on each pass, so a missing terminal turns into a
                // cancel reason instead of a null dereference in BatchStep.
                Terminal terminal = BuyService.FindTerminal();
                string reason = null;
                // An exception while checking becomes a cancel reason, so the run is closed and
                // reported instead of the coroutine dying with the batch still set.
                try { reason = CancelReason(terminal); }
                catch (Exception ex) { reason = "error: " + ex.Message; }
                if (reason != null)
                {
                    // Chat is sent only while this machine is still the server; otherwise the stop
                    // is only logged.
                    CancelBatches(reason, NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer);
                    yield break;
                }
                bool keepGoing;
                // A throwing step is logged with its full exception and the run is cancelled,
                // instead of the same step being retried every half second.
                try { keepGoing = BatchStep(terminal); }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"[Buy] batch step: {ex}");
                    CancelBatches("internal error, see log.");
                    yield break;
                }
                // False means the step has already ended the run, either by completing it or by
                // cancelling it.
                if (!keepGoing) yield break;
                yield return wait;
            }
        }

        // One state-machine step: watch for the previous batch, then send the next.
        private static bool BatchStep(Terminal terminal)
        {
            var batch = _batch;
            // The dropship is looked up on each step; with none present nothing can deliver, so
            // the run is cancelled.
            ItemDropship dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            if (dropship == null) { CancelBatches("no dropship found."); return false; }

            // Awaiting phase: decides when the previously sent slice counts as finished before
            // another is bought.
            if (batch.AwaitingDelivery)
            {
                // Items still in the terminal's ordered list have not yet been handed to the
                // dropship.
                if (terminal.orderedItemsFromTerminal.Count > 0) return true; // not sent yet
                // A delivery in flight with closed doors marks the landing as seen, so a later
                // departure without opening can be told apart from a delivery that hasn't started.
                if (dropship.deliveringOrder && !dropship.shipDoorsOpened) { batch.SawLanding = true; return true; }
                // Keeps waiting while the doors are closed, no landing was seen, no delivery runs
                // and FastBuyService reports nothing. Because && short-circuits,
                // TakeConsumedSignal is only called when the first three conditions all hold.
                if (!dropship.shipDoorsOpened && !batch.SawLanding && !dropship.deliveringOrder
                    && !FastBuyService.TakeConsumedSignal())
                    return true; // order packed, delivery not seen yet
                // Reaching this point with closed doors, no delivery and a seen landing means the
                // dropship left unopened. The slice still counts as finished and the run moves on.
                if (!dropship.shipDoorsOpened && !dropship.deliveringOrder && batch.SawLanding)
                    ChatUtil.Send($"Batch {batch.BatchesSent} left before anyone opened it — those items were lost (vanilla rule).");
                // Both flags are reset so the next slice starts its own watch from scratch.
                batch.AwaitingDelivery = false;
                batch.SawLanding = false;
                // When nothing is left to send, the run completes: the bought basket is recorded,
                // its code is offered if ShowOrderCode is on, and clearing _batch ends the loop.
                if (batch.Pending.Count == 0)
                {
                    string code = RecordLastOrder(batch.Bought);
                    string saveHint = code != null && ModConfig.ShowOrderCode.Value ? " Reorder: /buy " + code : "";
                    ChatUtil.Send($"Batched order complete: {ReceiptItems(batch.Bought)} for {batch.SpentTotal} credits.{saveHint}");
                    _batch = null;
                    return false;
                }
            }

            // Wait while a cruiser occupies the dropship or the terminal is still busy.
            if (terminal.vehicleInDropship || dropship.deliveringVehicle || terminal.useCreditsCooldown) return true;
            // Let any in-flight delivery land first.
            if (dropship.deliveringOrder && !dropship.shipDoorsOpened) return true;

            // If no slot is free, the step waits for the next pass.
            int free = BuyService.RemainingDropshipSlots(terminal);
            if (free <= 0) return true;

            // The consumed signal is cleared just before this slice is bought, so the awaiting
            // phase's TakeConsumedSignal check only sees what is raised after this point.
            FastBuyService.ClearConsumedSignal();
            // Slice the pending lines into what fits the free slots.
            List<(int Index, int Qty)> plan =
                BatchPlanner.SplitBatch(_batch.Pending.Select(l => l.Qty).ToList(), free);
            // sent collects this slice's actual purchases. credits starts at the terminal balance
            // and is replaced by each Purchase's out value for the chat message.
            var sent = new List<OrderLine>();
            int sentCost = 0, credits = terminal.groupCredits;
            string stopReason = null;
            // Each plan entry names a pending line by index and the number of its units that go
            // into this slice.
            foreach ((int i, int q) in plan)
            {
                OrderLine l = _batch.Pending[i];
                int unit = BuyService.UnitPrice(terminal, l.Entry);
                // Affordability is checked against the live balance for each line, after earlier
                // lines in the slice were charged. The first line that can't be paid stops the
                // slice and, below, the whole run.
                if (unit * q > terminal.groupCredits) { stopReason = $"{l.Entry.Name} x{q} costs {unit * q}, only {terminal.groupCredits} credits left."; break; }
                // A cooldown break leaves stopReason null, so the lines not reached stay pending
                // and are retried on the next pass.
                if (terminal.useCreditsCooldown) break; // terminal busy — try again next tick
                // Purchase returns the credits charged; zero or less means the store refused the
                // line.
                int cost = BuyService.Purchase(terminal, l.Entry, q, out credits);
                if (cost <= 0) { stopReason = $"the store refused {l.Entry.Name} x{q}."; break; }
                sentCost += cost;
                sent.Add(new OrderLine { Entry = l.Entry, Qty = q, Unit = unit });
                // The pending quantity is reduced in place. The plan's indices stay valid because
                // nothing is removed from Pending until after the loop.
                l.Qty -= q;
                _batch.Pending[i] = l;
            }
            // Lines that reached zero are dropped only now, for that index reason.
            _batch.Pending.RemoveAll(l => l.Qty <= 0);
            foreach (var l in sent)
            {
                // Purchases are merged into Bought by item index, so Bought keeps one line per
                // item across batches: stun x12 in batch 1 plus stun x3 in batch 2 gives stun x15.
                int j = _batch.Bought.FindIndex(x => x.Entry.ItemIndex == l.Entry.ItemIndex);
                if (j >= 0) { var existing = _batch.Bought[j]; existing.Qty += l.Qty; _batch.Bought[j] = existing; }
                else _batch.Bought.Add(l);
            }
            // Counters and AwaitingDelivery change only when something was bought; an empty slice
            // leaves the run waiting for the next pass.
            if (sent.Count > 0)
            {
                _batch.BatchesSent++;
                _batch.SpentTotal += sentCost;
                _batch.AwaitingDelivery = true;
                int sentItems = sent.Sum(l => l.Qty);
                ChatUtil.Send($"Batch {_batch.BatchesSent}/{TotalBatchesEstimate()} sent ({sentItems} items: {ReceiptItems(sent)}) for {sentCost} credits. {credits} left.");
                Plugin.Logger.LogInfo($"[Buy] batch {_batch.BatchesSent} sent: {ReceiptItems(sent)} for {sentCost}");
            }
            // The run stops only after the partial slice above has been counted and announced, so
            // units sent on this pass appear in the cancel totals.
            if (stopReason != null) { CancelBatches("out of money — " + stopReason); return false; }
            return true;
        }

        // True while a batch runs and the terminal still holds items not yet sent.
        internal static bool BatchWantsQuickReturn(Terminal terminal)
            => _batch != null && terminal != null && terminal.orderedItemsFromTerminal.Count > 0;

        /// <summary>
        /// Ends a run with no chat message; CancelBatches still logs the reason and records any
        /// bought items as the last order.
        /// </summary>
        internal static void ResetBatchesSilently(string why)
        {
            if (_batch != null) CancelBatches(why, false);
        }

        // Entry points for the chat command dispatcher.
        internal static void Credits() { HandleCredits(); }
        internal static void Buy(string[] parts) { HandleBuy(parts); }

        /// <summary>
        /// Reports the group credit balance of the terminal BuyService finds.
        /// </summary>
        private static void HandleCredits()
        {
            Terminal terminal = BuyService.FindTerminal();
            if (terminal == null) { ChatUtil.Send("No terminal found."); return; }
            ChatUtil.Send($"{terminal.groupCredits} credits.");
        }

        // ---- buy ---------------------------------------------------------------
        // Words that can never be a favourite's name — they'd shadow a command.
        private static readonly HashSet<string> ReservedWords = new HashSet<string>
        {
            "list", "items", "l", "confirm", "y", "cancel", "n", "save", "delete", "del", "remove", "rm",
            "help", "fav", "favs", "favorites", "favourites", "code", "last", "store", "all",
        };

        // Quantity notation: `2x` and `x2`.
        private static readonly Regex QtyLeadingNx = new Regex(@"^(\d+)x$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex QtyLeadingXN = new Regex(@"^x(\d+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // /buy, /buy <item> [qty], /buy <favourite>, /buy ORD-code,
        // /buy confirm, /buy cancel, /buy save|delete <name>, /buy list.
        private static void HandleBuy(string[] parts)
        {
            Terminal terminal = BuyService.FindTerminal();
            if (terminal == null) { ChatUtil.Send("No terminal found."); return; }

            // Only the subcommand is lowercased; parts[1] keeps its case for the order-code check
            // below.
            string sub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";

            // A bare /buy shows the balance and usage without buying.
            if (sub == "") { ChatUtil.Send($"{terminal.groupCredits} credits. Usage: /buy <item> [qty] · /buy 2 stun 2 weed · /buy ORD-code · /buy <fav> · /buy list · /buy help"); return; }
            if (sub == "help") { SendHelp(); return; }
            // The list view prints the store first and then the saved favourites.
            if (sub == "list" || sub == "items" || sub == "l") { ListStore(terminal); ListFavorites(); return; }
            if (sub == "favs" || sub == "fav" || sub == "favorites" || sub == "favourites") { ListFavorites(); return; }
            if (sub == "save") { SaveFavorite(terminal, parts); return; }
            if (sub == "delete" || sub == "del" || sub == "remove" || sub == "rm") { DeleteFavorite(parts); return; }

            if (sub == "confirm" || sub == "y")
            {
                // Needs both the flag and a non-empty list before anything is bought.
                if (!_hasPending || _pendingLines == null || _pendingLines.Count == 0)
                { ChatUtil.Send("Nothing waiting for confirmation."); return; }
                // A batched run refuses the confirmed order too; it stays pending.
                if (BatchActive)
                { ChatUtil.Send("A batched order is still being delivered (" + BatchStatus() + "). Wait for it or /buy cancel."); return; }
                // The pending order is cleared before it runs, so one confirmation is used once
                // even if ExecuteOrder then refuses it.
                List<OrderLine> pending = _pendingLines;
                _hasPending = false; _pendingLines = null;
                ExecuteOrder(terminal, pending);
                return;
            }

            if (sub == "cancel" || sub == "n")
            {
                // Stops a running batch, else drops a single-order confirmation.
                if (BatchActive)
                {
                    // A pending confirmation is dropped silently with the batch, so one cancel
                    // clears both.
                    if (_hasPending) { _hasPending = false; _pendingLines = null; }
                    CancelBatches("Cancelled by /buy cancel.");
                }
                else if (_hasPending) { _hasPending = false; _pendingLines = null; ChatUtil.Send("Order cancelled."); }
                else ChatUtil.Send("Nothing waiting for confirmation.");
                return;
            }

            // New orders are refused while a batch runs, so at most one run exists at a time.
            if (BatchActive)
            { ChatUtil.Send("A batched order is still being delivered (" + BatchStatus() + "). Wait for it or /buy cancel."); return; }

            List<BuyService.StoreEntry> store = BuyService.GetStore(terminal);
            if (store.Count == 0) { ChatUtil.Send("Store list unavailable right now."); return; }

            // Resolve what to buy: an order code, a favourite, or an inline item list.
            List<OrderLine> raw;
            // With exactly one argument, an order code is tried first, then a favourite, then item
            // parsing. NameUsable keeps favourite names from starting with 'ord' or matching a
            // store item, so a saved name isn't shadowed by the other two readings.
            if (parts.Length == 2 && OrderCode.LooksLikeCode(parts[1]))
            { if (!TryLinesFromCode(parts[1], store, out raw, out string err)) { ChatUtil.Send(err); return; } }
            else if (parts.Length == 2 && FavoriteOrders.TryGet(sub, out string fav))
            { if (!TryLinesFromCode(fav, store, out raw, out string err)) { ChatUtil.Send("Favourite '" + sub + "': " + err); return; } }
            else if (!TryParseOrder(parts, store, out raw, out string err)) { ChatUtil.Send(err); return; }

            // Prices are attached now for the cap and credit checks; ExecuteOrder prices the lines
            // again before buying.
            List<OrderLine> lines = WithPrices(terminal, raw); // unit = catalogue price
            if (!BuyService.AtCompany())
            {
                string what = lines.Count == 1 ? lines[0].Entry.Name : "Those items";
                ChatUtil.Send(what + " can only be ordered at the Company. Route there and try again.");
                return;
            }
            if (lines.Any(l => l.Entry.IsVehicle))
            {
                // The cruiser rides the dropship alone.
                if (lines.Count > 1)
                { ChatUtil.Send("Order the cruiser alone: /buy cruiser. It can't share a dropship with other items."); return; }
                if (!BuyService.VehicleOrderAllowed(terminal, out string block)) { ChatUtil.Send(block); return; }
                // The cruiser line is forced to one unit at its current price, whatever quantity
                // was typed.
                var vehicleLine = lines[0]; vehicleLine.Qty = 1; vehicleLine.Unit = BuyService.UnitPrice(terminal, vehicleLine.Entry); lines[0] = vehicleLine;
            }
            else if (terminal.vehicleInDropship)
            { ChatUtil.Send("A cruiser is waiting in the dropship — order other items after it arrives."); return; }

            // With batching on, the per-item cap is the larger of the two settings: with
            // MaxQuantityPerCommand 10 and MaxBatchedOrderItems 100, one item can be ordered up to
            // 100.
            bool batching = ModConfig.BatchLargeOrders.Value;
            int limit = batching
                ? Math.Max(ModConfig.MaxQuantityPerCommand.Value, ModConfig.MaxBatchedOrderItems.Value)
                : ModConfig.MaxQuantityPerCommand.Value;
            foreach (var l in lines)
            {
                // Zero can arrive from tokens such as 0 or 0x, which TryReadQty accepts, and zero
                // or negative from the single-item parser's trailing number.
                if (l.Qty < 1) { ChatUtil.Send("Quantity must be at least 1."); return; }
                if (!l.Entry.IsVehicle && l.Qty > limit)
                { ChatUtil.Send($"Quantity capped at {limit} per item (asked for {l.Qty} {l.Entry.Name})."); return; }
            }

            // Each non-vehicle unit takes one slot; the cruiser takes none.
            int slots = lines.Where(l => !l.Entry.IsVehicle).Sum(l => l.Slots);
            if (slots > 0)
            {
                int free = BuyService.RemainingDropshipSlots(terminal);
                // With batching on, only the overall item cap applies here. An order larger than
                // the free slots passes and is split into batches by ExecuteOrder.
                if (batching && slots > ModConfig.MaxBatchedOrderItems.Value)
                { ChatUtil.Send($"That's {slots} items — batched orders are capped at {ModConfig.MaxBatchedOrderItems.Value} " + "([Buying] MaxBatchedOrderItems). Buy nothing."); return; }
                if (slots > free && !batching)
                { ChatUtil.Send($"Dropship can only take {free} more item(s) " +
                                $"(asked for {slots}; vanilla cap is {BuyService.DropshipCapacity}, " +
                                $"{terminal.numberOfItemsInDropship} already on the way). Buy nothing."); return; }
            }

            // The whole order must be affordable now even if it will be batched, although each
            // batch is charged later at the prices then in force.
            int total = lines.Sum(l => l.LineTotal);
            if (total > terminal.groupCredits)
            { ChatUtil.Send($"That order costs {total} — you have {terminal.groupCredits}. Buy nothing."); return; }

            // Orders at or over the threshold are kept for /buy confirm with their current prices,
            // which ExecuteOrder replaces.
            if (ModConfig.ConfirmLargePurchases.Value && total >= ModConfig.ConfirmThreshold.Value)
            {
                _pendingLines = lines;
                _hasPending = true;
                ChatUtil.Send($"{ReceiptItems(lines)} = {total} credits ({terminal.groupCredits} available). " +
                              "/buy confirm to order, /buy cancel to drop it.");
                return;
            }
            ExecuteOrder(terminal, lines);
        }

        // Multi-item parser: `[qty] <item> [qty]` repeated. Falls back to the single-item
        // parser when AllowMultiItemBuy is off.
        private static bool TryParseOrder(string[] parts, List<BuyService.StoreEntry> store,
                                          out List<OrderLine> lines, out string error)
        {
            lines = new List<OrderLine>(); error = null;
            if (!ModConfig.AllowMultiItemBuy.Value) return TryParseLegacySingle(parts, store, lines, out error);
            var tokens = new List<string>();
            // parts[0] is the keyword; the item list starts at index 1.
            for (int i = 1; i < parts.Length; i++)
            {
                // Null or blank parts are dropped, so repeated spaces don't create empty tokens.
                string token = parts[i]?.Trim();
                if (!string.IsNullOrEmpty(token)) tokens.Add(token);
            }
            if (tokens.Count == 0) { error = "Nothing to buy — try /buy list."; return false; }
            // k indexes the next unread token; each pass of the loop consumes one order line.
            int k = 0;
            while (k < tokens.Count)
            {
                // Worked case: tokens 2, stun, 2, weed. The 2 leads, the name run starts at stun
                // (runs holding the second 2 are skipped) and gives stun x2. Then 2 leads weed,
                // giving weed x2.
                int qty = 1;
                bool leadingQty = false;
                if (TryReadQty(tokens[k], out int leading))
                {
                    qty = leading;
                    leadingQty = true;
                    k++;
                    if (k >= tokens.Count) { error = $"Quantity {qty} with no item after it."; return false; }
                }
                if (!TryMatchItem(store, tokens, k, out int nameEnd, out var entry, out string itemErr))
                { error = itemErr; return false; }
                k = nameEnd;
                // A trailing quantity is only looked for when no leading quantity was given.
                if (!leadingQty && k < tokens.Count && TryReadQty(tokens[k], out int trailing))
                {
                    // A bare number counts as trailing only at the very end. In the middle it is
                    // left to lead the next item, so "shovel 3 flashlight" reads as one shovel and
                    // three flashlights, while "shovel 3" reads as three shovels, if those names
                    // resolve.
                    bool lastToken = k + 1 >= tokens.Count;
                    bool hasNotation = QtyLeadingNx.IsMatch(tokens[k]) || QtyLeadingXN.IsMatch(tokens[k]);
                    if (lastToken || hasNotation)
                    {
                        qty = trailing;
                        k++;
                    }
                }
                // Unit stays 0 here; WithPrices fills in the price.
                lines.Add(new OrderLine { Entry = entry, Qty = qty, Unit = 0 });
            }
            if (lines.Count == 0) { error = "Nothing to buy — try /buy list."; return false; }
            return true;
        }

        // Original parser: at most one `<item> [qty]`, qty is a trailing integer token.
        private static bool TryParseLegacySingle(string[] parts, List<BuyService.StoreEntry> store,
                                                  List<OrderLine> lines, out string error)
        {
            error = null;
            int qty = 1;
            int end = parts.Length;
            // The trailing number is taken only with at least two words after the keyword: buy,
            // pro, flashlight, 2 gives qty 2 and the name "pro flashlight"; buy, 2 treats "2" as
            // the name.
            if (parts.Length >= 3 && int.TryParse(parts[parts.Length - 1], out int trailing)) { qty = trailing; end = parts.Length - 1; }
            // Joins parts from index 1, end - 1 elements, so the keyword and any trailing quantity
            // are left out.
            string name = string.Join(" ", parts, 1, end - 1);
            if (!BuyService.Resolve(store, name, out var entry, out error)) return false;
            lines.Add(new OrderLine { Entry = entry, Qty = qty, Unit = 0 });
            return true;
        }

        // Quantity token: bare integer, `2x`, or `x2` (either case).
        private static bool TryReadQty(string token, out int qty)
        {
            qty = 0;
            if (string.IsNullOrEmpty(token)) return false;
            // A bare integer is a quantity only when non-negative, so "-1" falls through to the
            // patterns and is rejected.
            if (int.TryParse(token, out int value) && value >= 0) { qty = value; return true; }
            var match = QtyLeadingNx.Match(token);
            // The group holds only digits, but int.TryParse still fails on a value beyond int
            // range, so an overlong 2x-style token falls through and ends up false.
            if (match.Success && int.TryParse(match.Groups[1].Value, out value)) { qty = value; return true; }
            match = QtyLeadingXN.Match(token);
            if (match.Success && int.TryParse(match.Groups[1].Value, out value)) { qty = value; return true; }
            return false;
        }

        // Longest run of tokens starting at `start` that resolves to a store entry.
        // Runs that contain a number are skipped; shorter runs are tried next.
        private static bool TryMatchItem(List<BuyService.StoreEntry> store, List<string> tokens, int start,
                                         out int nameEnd, out BuyService.StoreEntry entry, out string error)
        {
            nameEnd = start; entry = default; error = null;
            if (start >= tokens.Count) { error = "Expected an item name."; return false; }

            string bestMiss = null;
            string ambiguousError = null;
            // Runs are tried from all remaining tokens down to one, and the first that resolves
            // wins, so a longer name such as "pro flashlight" beats "pro".
            for (int end = tokens.Count; end > start; end--)
            {
                // A number after a name (`/buy 3 stun 2`) is a missing `x`/separator.
                bool hasInnerNumber = false;
                for (int i = start; i < end; i++)
                {
                    // Only bare integers make a run invalid; 2x-style tokens don't parse as int
                    // and are left for Resolve to reject.
                    if (int.TryParse(tokens[i], out _)) { hasInnerNumber = true; break; }
                }
                if (hasInnerNumber) continue;

                string candidate = string.Join(" ", tokens.GetRange(start, end - start));
                if (BuyService.Resolve(store, candidate, out var e, out var err))
                {
                    nameEnd = end;
                    entry = e;
                    return true;
                }
                if (end == start + 1)
                {
                    // An ambiguity on the single start token replaces any ambiguity found on a
                    // longer run; a plain miss records the token as the phrase to report.
                    if (err != null && err.IndexOf("ambiguous", StringComparison.OrdinalIgnoreCase) >= 0)
                        ambiguousError = err;
                    else
                        bestMiss = candidate;
                }
                else if (ambiguousError == null && err != null
                         && err.IndexOf("ambiguous", StringComparison.OrdinalIgnoreCase) >= 0)
                    ambiguousError = err;
            }

            // Falls back to the start token when the single-token run was ambiguous or skipped as
            // a number.
            string phrase = bestMiss ?? tokens[start];
            // An ambiguity message beats the generic no-match error.
            error = ambiguousError
                    ?? $"No store item matches '{phrase}'. Buy nothing. /buy list shows what's available.";
            return false;
        }

        // Catalogue prices for parsed lines.
        private static List<OrderLine> WithPrices(Terminal terminal, List<OrderLine> raw)
        {
            var lines = new List<OrderLine>(raw.Count);
            // Builds new lines instead of editing raw, pricing each item at the terminal's current
            // unit price.
            foreach (var l in raw) { lines.Add(new OrderLine { Entry = l.Entry, Qty = l.Qty, Unit = BuyService.UnitPrice(terminal, l.Entry) }); }
            return lines;
        }

        private static void ExecuteOrder(Terminal terminal, List<OrderLine> lines)
        {
            // Checked again because a confirmed order may run after the ship has moved since the
            // request.
            if (!BuyService.AtCompany())
            {
                string what = lines.Count == 1 ? lines[0].Entry.Name : "Those items";
                ChatUtil.Send(what + " can only be ordered at the Company. Route there and try again.");
                return;
            }
            if (terminal.useCreditsCooldown)
            { ChatUtil.Send("The terminal is still processing your last order. Try again in a second."); return; }

            // Re-price at the current store prices.
            for (int i = 0; i < lines.Count; i++)
            {
                // Prices are refreshed in the caller's list itself, so a confirmed order is
                // charged and checked at today's prices, not at those shown when it was queued.
                var l = lines[i];
                l.Unit = BuyService.UnitPrice(terminal, l.Entry);
                lines[i] = l;
            }

            int total = lines.Sum(l => l.LineTotal);
            if (total > terminal.groupCredits)
            { ChatUtil.Send($"That order costs {total} — you have {terminal.groupCredits}. Buy nothing."); return; }

            int slots = lines.Where(l => !l.Entry.IsVehicle).Sum(l => l.Slots);
            // Batches start only when the order exceeds the free slots, batching is enabled and no
            // line is a vehicle.
            if (slots > BuyService.RemainingDropshipSlots(terminal) && ModConfig.BatchLargeOrders.Value
                && lines.All(l => !l.Entry.IsVehicle))
            { StartBatches(terminal, lines); return; }
            // Without batching, or with a vehicle, the order must fit the slots free right now.
            if (slots > BuyService.RemainingDropshipSlots(terminal))
            { ChatUtil.Send($"Dropship can only take {BuyService.RemainingDropshipSlots(terminal)} more item(s) now. Buy nothing."); return; }

            bool hasVehicle = lines.Any(l => l.Entry.IsVehicle);
            if (hasVehicle && !BuyService.VehicleOrderAllowed(terminal, out string vehErr))
            { ChatUtil.Send(vehErr); return; }

            int spent = 0;
            // left starts at the balance and is replaced by each Purchase, so messages show the
            // last known credits.
            int left = terminal.groupCredits;
            var done = new List<string>();
            var failed = new List<string>();
            var boughtLines = new List<OrderLine>();
            foreach (var line in lines)
            {
                // On a cooldown mid-order, the current line is listed as not ordered and the loop
                // stops.
                if (terminal.useCreditsCooldown)
                { failed.Add($"{line.Entry.Name} x{line.Qty}"); ChatUtil.Send("The terminal is still processing — remaining items were not ordered."); break; }
                int cost = BuyService.Purchase(terminal, line.Entry, line.Qty, out left);
                // A refused line is logged with the dropship state and skipped; later lines are
                // still tried.
                if (cost <= 0)
                {
                    failed.Add($"{line.Entry.Name} x{line.Qty}");
                    Plugin.Logger.LogWarning($"[Buy] refused: {line.Entry.Name} x{line.Qty}, credits {left}, " +
                                             $"dropship items {terminal.numberOfItemsInDropship}, vehicleInDropship {terminal.vehicleInDropship}.");
                    continue;
                }
                spent += cost;
                done.Add($"{line.Entry.Name} x{line.Qty}");
                boughtLines.Add(line);
            }

            // When nothing was bought, the previous last order stays as it was.
            if (done.Count == 0)
            {
                string requested = string.Join(", ", lines.Select(l => $"{l.Entry.Name} x{l.Qty}"));
                ChatUtil.Send($"The store didn't accept the order for {requested}. You still have {left} credits.");
                return;
            }

            string list = string.Join(", ", done);
            // Only lines actually bought become the last order and its code.
            string reorder = RecordLastOrder(boughtLines);                  // order code or null
            string saveHint = reorder != null && ModConfig.ShowOrderCode.Value ? " Reorder: /buy " + reorder : "";
            ChatUtil.Send($"Ordered {list} for {spent} credits. {left} left.{saveHint}");
            if (failed.Count > 0) ChatUtil.Send("Not ordered: " + string.Join(", ", failed) + ".");
            Plugin.Logger.LogInfo($"[Buy] ordered {list} for {spent}, {left} left.");
        }

        // ---- order codes & favourites ------------------------------------------

        // Remember a bought basket as the player's "last order" and return its code.
        private static string RecordLastOrder(List<OrderLine> boughtLines)
        {
            // EncodeLines returns null for an empty basket, and then the previous last order is
            // kept.
            string code = EncodeLines(boughtLines);
            if (code != null) { _lastOrderCode = code; _lastOrderText = ReceiptItems(boughtLines); }
            return code;
        }

        // Encode a basket as an order code: one line per item, by hashed name and count.
        private static string EncodeLines(List<OrderLine> lines)
        {
            if (lines == null || lines.Count == 0) return null;
            var codes = new List<OrderCode.Line>();
            foreach (var l in lines)
                codes.Add(new OrderCode.Line { NameHash = OrderCode.HashName(l.Entry.Name), Count = l.Qty });
            return OrderCode.Encode(codes);
        }

        // Resolve an order code against this terminal's store by name hash.
        // A code that doesn't fit the shop is refused whole.
        private static bool TryLinesFromCode(string text, List<BuyService.StoreEntry> store,
                                             out List<OrderLine> lines, out string error)
        {
            lines = new List<OrderLine>();
            // A code that fails to decode returns OrderCode's own error.
            if (!OrderCode.TryDecode(text, out List<OrderCode.Line> parsed, out error)) return false;
            foreach (var p in parsed)
            {
                var matches = store
                    .Where(e => OrderCode.HashName(e.Name) == p.NameHash)
                    .ToList();
                // Hash collision across different item classes is vanishingly unlikely, but
                // make sure a code can never silently order two different things.
                matches = matches.GroupBy(e => (e.IsVehicle, e.ItemIndex)).Select(g => g.First()).ToList();
                if (matches.Count == 0)
                { error = $"Order code {text.ToUpperInvariant()} names an item this store doesn't sell " +
                          "(different mods?). Buy nothing."; return false; }
                if (matches.Count > 1)
                { error = $"Order code {text.ToUpperInvariant()} is ambiguous in this store (" +
                          string.Join(", ", matches.Select(m => m.Name)) + "). Buy nothing."; return false; }
                // The quantity comes straight from the code; HandleBuy applies the quantity caps
                // afterwards.
                lines.Add(new OrderLine { Entry = matches[0], Qty = p.Count, Unit = 0 });
            }
            return true;
        }

        /// <summary>
        /// Sends the help text as five separate chat messages.
        /// </summary>
        private static void SendHelp()
        {
            ChatUtil.Send("Buy (Company): /buy <item> [qty] · /buy 2 stun 2 weed 4 belt · /buy list (store + favourites) · /buy confirm|cancel");
            ChatUtil.Send("Big orders (>12 items) go out in batches of 12, each sent once the last one is opened · /buy cancel drops the rest");
            ChatUtil.Send("Reorder: each order shows a code like ORD-XXXX-XXXX · /buy <code> orders it again in any lobby");
            ChatUtil.Send("Favourites: /buy save <name> (last order) · /buy <name> · /buy favs · /buy delete <name>");
            ChatUtil.Send("FastBuy (host, saved, default off): /ss fastbuy on|off or /fastbuy — orbit or Company item buys appear on the ship floor. Cruiser still uses the dropship.");
        }

        private static void ListFavorites()
        {
            var all = FavoriteOrders.All().ToList();
            if (all.Count == 0) { ChatUtil.Send("Favourites: none yet. /buy save <name> after an order."); return; }
            var lines = all.Select(p => p.Key + " " + p.Value).ToList();
            // Favourites go out four per chat message, e.g. nine favourites take three messages of
            // 4, 4 and 1; only the first carries the "Favourites:" label.
            for (int i = 0; i < lines.Count; i += 4)
                ChatUtil.Send((i == 0 ? "Favourites: " : "") + string.Join(" · ", lines.Skip(i).Take(4)));
        }

        // /buy save <name> — name the last order after placing it.
        private static void SaveFavorite(Terminal terminal, string[] parts)
        {
            // Requires exactly one word after "save"; names with spaces are refused.
            if (parts.Length != 3) { ChatUtil.Send("Usage: /buy save <name> (one word: letters, digits, - or _)."); return; }
            // Lowercased to match HandleBuy, which looks favourites up by the lowercased
            // subcommand.
            string name = parts[2].Trim().ToLowerInvariant();
            if (_lastOrderCode == null) { ChatUtil.Send("No order to save yet — place an order first, then /buy save <name>."); return; }
            if (!NameUsable(terminal, name, out string why)) { ChatUtil.Send(why); return; }
            // Set replaces an existing favourite; the lookup only picks the word "Updated" or
            // "Saved".
            bool existed = FavoriteOrders.TryGet(name, out _);
            FavoriteOrders.Set(name, _lastOrderCode);
            ChatUtil.Send((existed ? "Updated" : "Saved") + " favourite '" + name + "' = " + _lastOrderText
                          + " (" + _lastOrderCode + "). Reorder: /buy " + name);
        }

        // /buy delete <name>.
        private static void DeleteFavorite(string[] parts)
        {
            if (parts.Length != 3) { ChatUtil.Send("Usage: /buy delete <name>."); return; }
            // Lowercased the same way the name was saved.
            string name = parts[2].Trim().ToLowerInvariant();
            ChatUtil.Send(FavoriteOrders.Remove(name)
                ? "Deleted favourite '" + name + "'."
                : "No favourite called '" + name + "'. /buy favs lists them.");
        }

        // A favourite name must be one word and not a command word, quantity, order code or item name.
        internal static bool NameUsable(Terminal terminal, string name, out string why)
        {
            why = null;
            if (!FavoriteOrders.ValidName(name))
            { why = "Favourite names are one word, up to 24 letters, digits, - or _."; return false; }
            if (ReservedWords.Contains(name))
            { why = "'" + name + "' is a /buy command word — pick another name."; return false; }
            // Refuses bare digits and anything TryReadQty reads, such as 3x or x3, because the
            // parser would take it as a quantity.
            if (name.All(char.IsDigit) || TryReadQty(name, out _))
            { why = "'" + name + "' looks like a quantity — pick another name."; return false; }
            // Refuses names starting with "ord", besides anything LooksLikeCode accepts, because
            // HandleBuy tries order codes before favourites.
            if (name.StartsWith("ord") || OrderCode.LooksLikeCode(name))
            { why = "'" + name + "' could be read as an order code (names can't start with 'ord')."; return false; }
            var store = BuyService.GetStore(terminal);
            if (store.Count == 0) // can't check without a store list, so refuse
            { why = "Store list unavailable right now, so the name can't be checked. Try again in a moment."; return false; }
            // A name that resolves to a store item would be read as that item, so it is refused.
            if (BuyService.Resolve(store, name, out var hit, out var err))
            { why = "'" + name + "' clashes with the store item " + hit.Name + " — pick another name."; return false; }
            // An ambiguous match against the store is refused as well.
            if (err != null && err.IndexOf("ambiguous", StringComparison.OrdinalIgnoreCase) >= 0)
            { why = "'" + name + "' clashes with store items (" + err + ") — pick another name."; return false; }
            return true;
        }

        /// <summary>
        /// Formats lines as "Name xQty" joined by commas, for chat and logs.
        /// </summary>
        private static string ReceiptItems(List<OrderLine> lines)
            => string.Join(", ", lines.Select(l => $"{l.Entry.Name} x{l.Qty}"));

        /// <summary>
        /// A value type: every edit in a list must be written back through the indexer.
        /// </summary>
        private struct OrderLine
        {
            public BuyService.StoreEntry Entry;
            public int Qty;
            public int Unit;             // catalogue unit price
            /// <summary>
            /// Stays 0 until a price is set, as for freshly parsed lines.
            /// </summary>
            public int LineTotal => Unit * Qty;
            /// <summary>
            /// Each unit takes one dropship slot.
            /// </summary>
            public int Slots => Qty;     // dropship slots this line takes
        }

        private sealed class BatchState
        {
            /// <summary>
            /// Slices bought so far and their summed charges, used for progress and cancel
            /// messages.
            /// </summary>
            internal int BatchesSent;
            internal int SpentTotal;
            /// <summary>
            /// True from buying a slice until BatchStep sees its delivery finished.
            /// </summary>
            internal bool AwaitingDelivery;
            /// <summary>
            /// Set when the dropship was seen in flight with closed doors, to tell an unopened
            /// departure from a delivery that hasn't begun.
            /// </summary>
            internal bool SawLanding;
            internal Coroutine Routine;
            /// <summary>
            /// Units still to buy; lines are removed once their quantity reaches zero.
            /// </summary>
            internal List<OrderLine> Pending = new List<OrderLine>();
            /// <summary>
            /// Everything bought so far, one line per item index.
            /// </summary>
            internal List<OrderLine> Bought = new List<OrderLine>();
        }

        private static void ListStore(Terminal terminal)
        {
            List<BuyService.StoreEntry> entries = BuyService.GetStore(terminal);
            if (entries.Count == 0) { ChatUtil.Send("Store list unavailable right now."); return; }
            List<string> shown = new List<string>();
            // The store is sorted from cheapest to dearest at current prices.
            foreach (var e in entries.OrderBy(x => BuyService.UnitPrice(terminal, x)))
            {
                int sale = BuyService.SalePercent(terminal, e);
                string price = BuyService.UnitPrice(terminal, e).ToString();
                string tag = e.IsVehicle ? " (Company only)" : "";
                // SalePercent below 100 is shown as a discount: 60 gives "-40%".
                shown.Add(sale < 100 ? $"{e.Name} {price} (-{100 - sale}%){tag}" : $"{e.Name} {price}{tag}");
            }
            // Entries go out six per chat message, followed by the credit balance.
            for (int i = 0; i < shown.Count; i += 6)
                ChatUtil.Send(string.Join(" · ", shown.Skip(i).Take(6)));
            ChatUtil.Send($"{terminal.groupCredits} credits.");
        }
    }
}
