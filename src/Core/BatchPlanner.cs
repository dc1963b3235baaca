using System.Collections.Generic;

namespace SimpleSell.Core
{
    /// <summary>Greedy split of pending item quantities into batches of a fixed
    /// slot capacity.</summary>
    internal static class BatchPlanner
    {
        /// <summary>Takes as much of each pending entry, in list order, as the
        /// remaining <paramref name="slots"/> allow → (index, count) entries.</summary>
        internal static List<(int, int)> SplitBatch(IList<int> pendingQty, int slots)
        {
            var batch = new List<(int, int)>();
            // Entries of zero or below are skipped; e.g. quantities [3,0,4] with 5 slots give
            // (0,3),(2,2).
            for (int i = 0; i < pendingQty.Count && slots > 0; i++)
            {
                int take = System.Math.Min(pendingQty[i], slots);
                if (take <= 0) continue;
                batch.Add((i, take));
                slots -= take;
            }
            return batch;
        }

        /// <summary>Repeats the split until nothing is left pending; one list per
        /// batch, in build order.</summary>
        internal static List<List<(int, int)>> Plan(IList<int> qty, int capacity)
        {
            var pending = new List<int>(qty);
            var plan = new List<List<(int, int)>>();
            // Always ends: every non-empty batch lowers pending by at least one unit. A capacity
            // of 0 or less gives an empty plan.
            for (;;)
            {
                var batch = SplitBatch(pending, capacity);
                if (batch.Count == 0) break;
                foreach (var (i, take) in batch) pending[i] -= take;
                plan.Add(batch);
            }
            return plan;
        }
    }
}
