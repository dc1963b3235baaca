/*
 * Sells the given scrap at the company desk over several frames. DepositAndSell records the group
 * credits and the broadcast setting, then starts a coroutine. For each batch, the coroutine places
 * items on the counter through server RPCs, triggers the sale and polls until the counter empties.
 * A batch's items count as sold only once the counter has cleared. A stall ends the run early with
 * a partial summary. Throughout the run, SaleDisplayAggregator.BatchedSaleInProgress stays set,
 * and the aggregator is reset at the start and flushed before each summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Core
{
    // Deposits chosen items at the company sell desk in counter-sized batches and reports
    // the sale (per-batch lines, summary, quota and credits) in chat.
    internal static class DeskHelper
    {
        /// <summary>
        /// Items placed per batch. For example, 25 chosen items go out as batches of 12, 12 and 1.
        /// </summary>
        private const int DeskCounterCap = 12;

        internal static DepositItemsDesk FindDesk()
        {
            return UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
        }

        internal static bool HasSellDesk()
        {
            return FindDesk() != null;
        }

        /// <summary>
        /// Throws InvalidOperationException when no desk exists and returns as soon as the
        /// coroutine starts. Credits are read before any item is placed, so the later delta covers
        /// the whole run.
        /// </summary>
        internal static void DepositAndSell(List<ScrapItem> chosen)
        {
            var desk = FindDesk();
            if (desk == null)
            {
                throw new InvalidOperationException("No sell desk found.");
            }
            int creditsBefore = GetGroupCredits();
            bool announce = ChatUtil.BroadcastReplies;
            CoroutineRunner.Instance.StartCoroutine(SellInBatches(desk, chosen, creditsBefore, announce));
        }

        private static IEnumerator SellInBatches(DepositItemsDesk desk, List<ScrapItem> chosen, int creditsBefore, bool announce)
        {
            SaleDisplayAggregator.BatchedSaleInProgress = true;
            SaleDisplayAggregator.Reset();

            var sold = new List<SoldRecord>();
            // Ceiling division, for example (25 + 11) / 12 = 3. An empty list gives 0, which is
            // raised to 1 only for the "n/total" text, because the loop never runs.
            int totalBatches = (chosen.Count + DeskCounterCap - 1) / DeskCounterCap;
            if (totalBatches == 0) totalBatches = 1;
            int batchNum = 0;
            bool aborted = false;

            for (int i = 0; i < chosen.Count; i += DeskCounterCap)
            {
                batchNum++;
                int placed = 0;
                var batchRecords = new List<SoldRecord>();

                for (int j = i; j < chosen.Count && (j - i) < DeskCounterCap; j++)
                {
                    var obj = chosen[j].Object;
                    // Null objects are skipped silently and not counted as placed.
                    if (obj == null) continue;

                    var netObject = obj.GetComponent<NetworkObject>();
                    if (netObject == null)
                    {
                        Plugin.Logger.LogWarning($"[Sell] {obj.name} has no NetworkObject, skipping.");
                        continue;
                    }

                    // The record is built before the RPC but joins sold only after the counter
                    // clears, so items from a stalled batch never appear in the totals.
                    batchRecords.Add(new SoldRecord
                    {
                        Name = obj.itemProperties != null ? obj.itemProperties.itemName : obj.name,
                        Value = obj.scrapValue,
                        IsBody = ScrapScanner.IsBody(obj)
                    });

                    desk.AddObjectToDeskServerRpc(netObject);
                    placed++;
                }

                Plugin.Logger?.LogInfo($"[Sell] batch {batchNum}: placed {placed} item(s) on counter.");

                // A batch with nothing placed gets no sell call and no chat line, but batchNum has
                // already advanced, so batch numbers in chat can skip.
                if (placed == 0) continue;

                // One frame passes between the deposit calls and SellItemsOnServer.
                yield return null;
                desk.SellItemsOnServer();

                // Polls every 0.25 s against a real-time deadline of 10 s for the counter to
                // become empty.
                float deadline = Time.realtimeSinceStartup + 10f;
                while (desk.itemsOnCounter.Count > 0 && Time.realtimeSinceStartup < deadline)
                {
                    yield return new WaitForSeconds(0.25f);
                }

                // On a stall, earlier batches are flushed and summarised as partial, the current
                // batch's records are dropped, and the stall message is sent even when nothing has
                // been sold yet.
                if (desk.itemsOnCounter.Count > 0)
                {
                    Plugin.Logger.LogWarning("[Sell] desk counter did not clear within 10s; aborting remaining batches.");
                    if (sold.Count > 0)
                    {
                        FlushSaleDisplay(sold, creditsBefore);
                        BroadcastSaleSummary(sold, creditsBefore, partial: true, announce);
                    }
                    ChatUtil.Send("Sale stalled — sold what fit; run the command again for the rest.", announce);
                    aborted = true;
                    break;
                }

                sold.AddRange(batchRecords);
                int batchValue = batchRecords.Sum(r => r.Value);
                ChatUtil.Send($"Sold batch {batchNum}/{totalBatches} — {placed} items, ${batchValue}.", announce);
            }

            // A completed run sends a full summary only if at least one item actually sold.
            if (!aborted && sold.Count > 0)
            {
                FlushSaleDisplay(sold, creditsBefore);
                BroadcastSaleSummary(sold, creditsBefore, partial: false, announce);
            }

            // Wait for pending sell-screen display suppressions to drain before letting normal
            // single-sell display resume.
            float suppressDeadline = Time.realtimeSinceStartup + 15f;
            // Waits up to 15 s. The flag below is cleared even if this wait times out or the run
            // aborted.
            while (SaleDisplayAggregator.PendingDisplaySuppressions > 0 && Time.realtimeSinceStartup < suppressDeadline)
            {
                yield return new WaitForSeconds(0.25f);
            }

            SaleDisplayAggregator.BatchedSaleInProgress = false;
        }

        private static void FlushSaleDisplay(List<SoldRecord> sold, int creditsBefore)
        {
            var lines = sold.Select(s => s.ToDisplayLine()).ToList();
            SaleDisplayAggregator.Flush(lines, creditsBefore);
        }

        /// <summary>
        /// Example: sold records are Bolt 20, Bolt 30, Axle 60 and one body worth 40. The header
        /// reads "4 items for $150 raw", followed by "Bodies x1 ($40)" and "Axle x1 ($60) · Bolt x2
        /// ($50)", with groups ordered by total, highest first.
        /// </summary>
        private static void BroadcastSaleSummary(List<SoldRecord> sold, int creditsBefore, bool partial, bool announce)
        {
            int total = sold.Sum(s => s.Value);
            int count = sold.Count;

            string header = partial
                ? $"SOLD (partial): {count} items for ${total} raw"
                : $"SOLD: {count} items for ${total} raw";
            ChatUtil.Send(header, announce);

            // One compact chat line per kind instead of one per unit: bodies get their own line;
            // everything else aggregates by name.
            var bodies = sold.Where(s => s.IsBody).ToList();
            if (bodies.Count > 0)
            {
                int bodyValue = bodies.Sum(s => s.Value);
                ChatUtil.Send($"Bodies x{bodies.Count} (${bodyValue})", announce);
            }

            var groups = sold.Where(s => !s.IsBody)
                .GroupBy(s => s.Name)
                .Select(g => (Name: g.Key, Count: g.Count(), Total: g.Sum(x => x.Value)))
                .OrderByDescending(g => g.Total)
                .ToList();
            if (groups.Count > 0)
            {
                var groupLines = groups.Select(g => $"{g.Name} x{g.Count} (${g.Total})").ToList();
                ChatUtil.SendChunked(string.Join(" · ", groupLines), announce, 120);
            }

            // The estimate applies the company buying rate; the actual group-credits delta is
            // preferred when it is already visible.
            float buyingRate = StartOfRound.Instance != null ? Mathf.Max(0f, StartOfRound.Instance.companyBuyingRate) : 1f;
            // Example: total 150 at rate 0.8 gives an estimate of 120. A negative rate is clamped
            // to 0, and a missing StartOfRound uses a rate of 1.
            int creditsEstimate = Mathf.FloorToInt(total * buyingRate);
            int creditsNow = GetGroupCredits();
            int actualDelta = creditsNow - creditsBefore;
            int quotaFulfilled = TimeOfDay.Instance != null ? TimeOfDay.Instance.quotaFulfilled : 0;
            int quotaTotal = TimeOfDay.Instance != null ? TimeOfDay.Instance.profitQuota : 0;
            // A positive measured delta wins. Otherwise, for example when credits have not yet
            // changed or no Terminal exists, the estimate is shown and marked "(est)".
            string creditsText = actualDelta > 0
                ? $"+${actualDelta}"
                : $"+${creditsEstimate} (est)";

            if (actualDelta > 0 && actualDelta != creditsEstimate)
            {
                Plugin.Logger?.LogInfo($"[Sell] credits est={creditsEstimate} actual={actualDelta}");
            }

            // The rate is shown as a rounded percent, for example 0.8 gives 80%. Quota shows 0/0
            // when TimeOfDay is missing.
            ChatUtil.Send($"Quota: {quotaFulfilled}/{quotaTotal} · Credits: {creditsText} ({Mathf.RoundToInt(buyingRate * 100f)}% rate)", announce);
        }

        private static int GetGroupCredits()
        {
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Returns 0 when no Terminal exists, so the before and after readings both become 0
            // and the summary falls back to the estimate.
            return terminal == null ? 0 : terminal.groupCredits;
        }

        /// <summary>
        /// IsBody is used only for the chat summary and is dropped when converting to the
        /// aggregator's SoldLine.
        /// </summary>
        private struct SoldRecord
        {
            internal string Name;
            internal int Value;
            internal bool IsBody;

            internal SaleDisplayAggregator.SoldLine ToDisplayLine()
            {
                return new SaleDisplayAggregator.SoldLine { Name = Name, Value = Value };
            }
        }
    }
}
