using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;

namespace SimpleSell.Core;

/// <summary>
/// Soft bridge to SimpleHQ's bank figures: reflection keeps SimpleSell dependency-free. /stock appends the
/// bank as a labeled line.
/// </summary>
internal static class BankBridge
{
    private static bool _looked;
    private static PropertyInfo _total;
    private static PropertyInfo _count;

    /// <summary>
    /// The bank's total and count from SimpleHQ. False when SimpleHQ is absent or has no total.
    /// </summary>
    internal static bool TryGet(out int total, out int count)
    {
        total = 0;
        count = 0;
        try
        {
            // The lookup runs once. A miss is cached too, so a plugin found absent is not searched
            // for again.
            if (!_looked)
            {
                _looked = true;
                if (Chainloader.PluginInfos.ContainsKey("local.simplehq"))
                {
                    var bankInfo = System.AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a.GetName().Name == "SimpleHQ")
                        .Select(a => a.GetType("SimpleHQ.BankInfo")).FirstOrDefault(t => t != null);
                    _total = bankInfo?.GetProperty("Total", BindingFlags.Public | BindingFlags.Static);
                    // Optional; the count reads 0 when it is missing.
                    _count = bankInfo?.GetProperty("Count", BindingFlags.Public | BindingFlags.Static);
                    if (_total == null)
                    {
                        Plugin.Logger.LogWarning("[BankBridge] SimpleHQ is loaded but has no BankInfo.Total; bank left out of /stock.");
                    }
                }
            }
            if (_total == null) return false;
            // A property that is not an int makes the cast throw. The catch then disables the
            // bridge.
            total = (int)_total.GetValue(null);
            count = _count != null ? (int)_count.GetValue(null) : 0;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[BankBridge] {e}");
            // With _looked still set, clearing the total makes every later call return false
            // without retrying.
            _total = null;
            return false;
        }
    }
}
