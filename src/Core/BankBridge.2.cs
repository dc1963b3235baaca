using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace SimpleSell.Core
{
    /// <summary>
    /// Optional soft dependency on SimpleHQ: resolved ONLY when the companion is
    /// present, via reflection, never a hard reference.
    /// </summary>
    internal static class BankBridge
    {
        /// <summary>
        /// The reflection lookup happens once per session, even when it fails.
        /// </summary>
        private static bool _looked;
        private static PropertyInfo _total;
        private static PropertyInfo _count;

        /// <summary>True only while SimpleHQ is present AND still exposes
        /// BankInfo.Total.</summary>
        internal static bool TryGet(out int total, out int count)
        {
            total = 0; count = 0;
            try
            {
                if (!_looked)
                {
                    _looked = true;
                    if (Chainloader.PluginInfos.ContainsKey("local.simplehq"))
                    {
                        Type t = null;
                        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            if (asm.GetName().Name != "SimpleHQ") continue;
                            t = asm.GetType("SimpleHQ.BankInfo");
                            if (t != null) break;
                        }
                        // Count is optional and reads as 0 when absent; only Total decides
                        // success.
                        _total = t?.GetProperty("Total", BindingFlags.Public | BindingFlags.Static);
                        _count = t?.GetProperty("Count", BindingFlags.Public | BindingFlags.Static);
                        if (_total == null)
                            Plugin.Logger.LogWarning("[BankBridge] SimpleHQ is loaded but has no BankInfo.Total; bank left out of /stock.");
                    }
                }
                if (_total == null) return false;
                total = (int)_total.GetValue(null);
                count = _count != null ? (int)_count.GetValue(null) : 0;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BankBridge] {ex}");
                // After a read failure the bridge stays off for the rest of the session instead of
                // reporting zero.
                _total = null; // gave up — value unknown, not zero
                return false;
            }
        }
    }
}
