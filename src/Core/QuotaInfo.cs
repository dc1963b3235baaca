/*
 * Credits still owed toward the quota, never below zero; zero when TimeOfDay is absent.
 */
using UnityEngine;

namespace SimpleSell.Core
{
    internal static class QuotaInfo
    {
        internal static int Remaining =>
            TimeOfDay.Instance != null
                ? Mathf.Max(0, TimeOfDay.Instance.profitQuota - TimeOfDay.Instance.quotaFulfilled)
                : 0;
    }
}
