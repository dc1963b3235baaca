/*
 * Merges several batched sales into one rewards display on the HUD. Accumulate adds each batch's
 * credits to a running total. While BatchedSaleInProgress is set, or while NoteBatchSold calls are
 * still pending, ShouldSuppressDisplay returns true. Flush then shows a single grouped list and
 * total, and Reset clears the shared static counters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

namespace SimpleSell.Core
{
    internal static class SaleDisplayAggregator
    {
        internal struct SoldLine { internal string Name; internal int Value; }

        private static int _accumulatedCredits;
        private static int _latestGroupCredits;

        internal static bool BatchedSaleInProgress { get; set; }

        internal static int PendingDisplaySuppressions { get; private set; }

        internal static void Reset()
        {
            _accumulatedCredits = 0;
            _latestGroupCredits = 0;
            PendingDisplaySuppressions = 0;
        }

        internal static void NoteBatchSold()
        {
            PendingDisplaySuppressions++;
        }

        internal static bool ShouldSuppressDisplay()
        {
            // Returns true while the batch flag is set, and also once for each pending
            // suppression; each true answer uses up one pending suppression if any remain.
            // Example: after two NoteBatchSold calls with the flag off, the next two calls return
            // true and the third returns false.
            if (!BatchedSaleInProgress && PendingDisplaySuppressions <= 0) return false;
            if (PendingDisplaySuppressions > 0) PendingDisplaySuppressions--;
            return true;
        }

        internal static void Accumulate(int creditsEarned, int newGroupCredits)
        {
            _accumulatedCredits += creditsEarned;
            _latestGroupCredits = newGroupCredits;
            Plugin.Logger?.LogInfo($"[SaleDisplay] batch credits +{creditsEarned} (running total ${_accumulatedCredits}).");
        }

        internal static void Flush(IReadOnlyList<SoldLine> sold, int creditsBefore)
        {
            // A null or empty list still resets the counters, so stale credits cannot leak into
            // the next sale.
            if (sold is null || sold.Count == 0) { Reset(); return; }

            int groupCredits = GetGroupCredits();
            int terminalDelta = groupCredits - creditsBefore;

            // Accumulated batch credits take priority, and the terminal's credit change is the
            // fallback. Example: with nothing accumulated, 500 credits before and 740 now, the
            // total shown is 240.
            int totalCredits = _accumulatedCredits > 0 ? _accumulatedCredits : terminalDelta;
            // The drift warning fires only when both figures are positive and differ; the batch
            // sum is what gets displayed.
            if (_accumulatedCredits > 0 && terminalDelta > 0 && _accumulatedCredits != terminalDelta)
                Plugin.Logger?.LogWarning($"[SaleDisplay] credit drift — batch sum=${_accumulatedCredits} terminal delta=${terminalDelta}");

            Plugin.Logger?.LogInfo($"[SaleDisplay] aggregate display — items={sold.Count} credits=${totalCredits} (terminal +${terminalDelta}).");
            ShowAggregate(totalCredits, sold);
            Reset();
        }

        private static void ShowAggregate(int totalCredits, IReadOnlyList<SoldLine> sold)
        {
            var hud = HUDManager.Instance;
            if (hud == null) { Plugin.Logger?.LogWarning("[SaleDisplay] HUDManager.Instance is null; skipping red-box display."); return; }

            // Items that share a name collapse into one line with a count and a summed value,
            // highest total first. For example, two items worth 30 and 45 under one name become
            // "(x2) : 75".
            var groups = sold
                .GroupBy(s => s.Name)
                .Select(g => new { Name = g.Key, Count = g.Count(), Total = g.Sum(x => x.Value) })
                .OrderByDescending(g => g.Total)
                .ToList();

            var sb = new StringBuilder();
            foreach (var g in groups)
                sb.AppendFormat("{0} (x{1}) : {2} \n", g.Name, g.Count, g.Total);

            if (hud.moneyRewardsListText != null)
                hud.moneyRewardsListText.text = sb.ToString();
            if (hud.moneyRewardsTotalText != null)
                hud.moneyRewardsTotalText.text = $"TOTAL: ${totalCredits}";

            // The list's anchored position is set to zero before the animator trigger shows it.
            if (hud.rewardsContent != null)
                hud.rewardsContent.anchoredPosition = Vector2.zero;

            if (hud.moneyRewardsAnimator != null)
                hud.moneyRewardsAnimator.SetTrigger("showRewards");
        }

        private static int GetGroupCredits()
        {
            // Uses the first Terminal found; with none, this returns 0 and terminalDelta becomes
            // the negative of creditsBefore.
            var terminal = Object.FindObjectOfType<Terminal>();
            return terminal != null ? terminal.groupCredits : 0;
        }
    }
}
