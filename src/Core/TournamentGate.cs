using System;
using System.Reflection;
using Unity.Netcode;

namespace SimpleSell.Core
{
    // SimpleHQ's tournament lockdown:
    //   * Host with SimpleHQ installed (including solo): ask its TournamentInfo.Active directly.
    //   * Host without SimpleHQ: nothing hosted has a tournament; always false.
    //   * Client: track the host's named message; without one it stays false.
    // SimpleHQ is a soft dependency: it's looked up by name, never referenced.
    internal static class TournamentGate
    {
        private const string Msg = "SimpleSuite.Tournament.SimpleSell";

        // The one refusal line that names the lockdown.
        internal const string Refusal = "Tournament mode: mod commands are off until the run ends.";

        /// <summary>
        /// Client-side copy of the host's flag; only the message handler sets it true.
        /// </summary>
        private static bool _remoteActive;
        /// <summary>
        /// Set before the lookup runs, so a failed or absent SimpleHQ search happens once per
        /// process, not on every read.
        /// </summary>
        private static bool _looked;
        private static Func<bool> _hostActive;

        internal static bool Active
        {
            get
            {
                // A host trusts the copy in its own process — no self-delivered lag.
                var nm = NetworkManager.Singleton;
                if (nm != null && nm.IsHost)
                    return HostActive();
                return _remoteActive;
            }
        }

        internal static void Register()
        {
            _remoteActive = false;
            // Connect-time hygiene: a stale `true` from a session that ended without a
            // final false (host dropped, mid-round reconnect) would walk the gate shut.
            try
            {
                var nm = NetworkManager.Singleton;
                // The host answers from HostActive, so only clients listen for the message.
                if (nm?.CustomMessagingManager == null || nm.IsHost) return;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg,
                    (sender, reader) =>
                    {
                        // A malformed payload is logged and leaves the previous value in place.
                        try { reader.ReadValueSafe(out bool on); _remoteActive = on; }
                        catch (Exception ex) { Plugin.Logger.LogError($"[TournamentGate] {ex}"); }
                    });
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[TournamentGate.Register] {ex}"); }
        }

        private static bool HostActive()
        {
            if (!_looked)
            {
                _looked = true;
                try
                {
                    // Matching by assembly name keeps SimpleHQ optional; without it _hostActive
                    // stays null and the gate reads false.
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name != "SimpleHQ") continue;
                        var activeGetter = asm.GetType("SimpleHQ.TournamentInfo")
                                  ?.GetProperty("Active", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
                        if (activeGetter != null) _hostActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), activeGetter);
                        // Only the first assembly named SimpleHQ is examined.
                        break;
                    }
                }
                catch (Exception ex) { Plugin.Logger.LogError($"[TournamentGate] {ex}"); }
            }
            // An exception thrown by the other add-on's getter reads as false, so the lockdown is
            // never reported on an error.
            try { return _hostActive != null && _hostActive(); }
            catch { return false; }
        }
    }
}
