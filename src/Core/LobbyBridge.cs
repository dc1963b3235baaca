using BepInEx.Bootstrap;
using System;
using System.Reflection;
using Unity.Netcode;

namespace SimpleSell.Core {
    /// <summary>
    /// Binds by reflection to the lobby add-on's public static API, so this assembly has no
    /// compile-time reference to it. Every member falls back to a neutral value when the API or a
    /// method is absent or throws.
    /// </summary>
    internal static class LobbyBridge {
        private static bool _looked;
        private static Func<bool> _active;
        private static Func<ulong, bool> _isWhitelisted;
        private static Func<ulong, bool> _isTrustedClient;
        private static Func<string, string> _commandText;
        private static Func<string> _altCommandPrefix;
        private static Func<string> _whitelistedCommands;
        private static Func<string, bool> _isCommandAllowed;
        private static Func<bool> _itemFirewall;
        private static Func<ulong> _currentRemoteSender;
        private static Action<ulong, string> _reportModdedTraffic;
        private static Func<ulong, string> _playerName;

        internal static bool Loaded => Chainloader.PluginInfos.ContainsKey("local.simplelobby");

        private static void Look() {
            if (_looked) {
                return;
            }
            // The lookup is marked done only when a network manager exists, so calls made before
            // networking starts try again later. Once the API is found, it is marked done either
            // way.
            _looked = NetworkManager.Singleton != null;
            try {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (asm.GetName().Name != "SimpleLobby") {
                        continue;
                    }
                    Type api = asm.GetType("SimpleLobby.LobbyApi");
                    if (api == null) {
                        break;
                    }
                    MethodInfo activeGetter = api.GetProperty("Active",
                        BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
                    if (activeGetter != null) {
                        _active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), activeGetter);
                    }
                    _isWhitelisted = Bind<Func<ulong, bool>>(api, "IsWhitelisted");
                    _isTrustedClient = Bind<Func<ulong, bool>>(api, "IsTrustedClient");
                    _commandText = Bind<Func<string, string>>(api, "CommandText");
                    _altCommandPrefix = Bind<Func<string>>(api, "AltCommandPrefix");
                    _whitelistedCommands = Bind<Func<string>>(api, "WhitelistedCommands");
                    _isCommandAllowed = Bind<Func<string, bool>>(api, "IsCommandAllowed");
                    _itemFirewall = Bind<Func<bool>>(api, "ItemFirewallActive");
                    _currentRemoteSender = Bind<Func<ulong>>(api, "CurrentRemoteSender");
                    _reportModdedTraffic = Bind<Action<ulong, string>>(api, "ReportModdedTraffic");
                    _playerName = Bind<Func<ulong, string>>(api, "PlayerName");
                    _looked = true;
                    Plugin.Logger.LogInfo("[LobbyBridge] SimpleLobby found: whitelist, guard and firewall are shared.");
                    break;
                }
            } catch (Exception ex) {
                Plugin.Logger.LogError($"[LobbyBridge] {ex}");
            }
        }

        /// <summary>
        /// Returns null when the method is missing or its signature does not fit T. Callers treat
        /// null as "feature absent".
        /// </summary>
        private static T Bind<T>(Type type, string name) where T : Delegate {
            try {
                MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
                return method != null
                    ? (T)Delegate.CreateDelegate(typeof(T), method)
                    : default(T);
            } catch (Exception ex) {
                Plugin.Logger.LogWarning($"[LobbyBridge] {name}: {ex.Message}");
                return default(T);
            }
        }

        internal static bool Active {
            get {
                Look();
                try {
                    return _active != null && _active();
                } catch {
                    return false;
                }
            }
        }

        internal static bool IsWhitelisted(ulong steamId) {
            Look();
            try {
                return _isWhitelisted != null && _isWhitelisted(steamId);
            } catch {
                return false;
            }
        }

        internal static bool IsTrustedClient(ulong clientId) {
            Look();
            try {
                return _isTrustedClient != null && _isTrustedClient(clientId);
            } catch {
                return false;
            }
        }

        internal static string CommandText(string chatMessage) {
            Look();
            try {
                return _commandText?.Invoke(chatMessage);
            } catch {
                return null;
            }
        }

        internal static string AltCommandPrefix() {
            Look();
            try {
                return _altCommandPrefix?.Invoke() ?? "";
            } catch {
                return "";
            }
        }

        internal static string WhitelistedCommands() {
            Look();
            try {
                return _whitelistedCommands?.Invoke() ?? "";
            } catch {
                return "";
            }
        }

        internal static bool IsCommandAllowed(string canonical) {
            Look();
            try {
                return _isCommandAllowed != null && _isCommandAllowed(canonical);
            } catch {
                return false;
            }
        }

        internal static bool ItemFirewallActive() {
            Look();
            try {
                return _itemFirewall != null && _itemFirewall();
            } catch {
                return false;
            }
        }

        internal static ulong? CurrentRemoteSender() {
            Look();
            try {
                // The add-on signals "no remote sender" with ulong.MaxValue, which is mapped to
                // null here.
                ulong sender = _currentRemoteSender?.Invoke() ?? ulong.MaxValue;
                return sender != ulong.MaxValue ? sender : (ulong?)null;
            } catch {
                return null;
            }
        }

        internal static void ReportModdedTraffic(ulong clientId, string kind) {
            Look();
            try {
                _reportModdedTraffic?.Invoke(clientId, kind);
            } catch (Exception ex) {
                Plugin.Logger.LogError($"[LobbyBridge.Report] {ex}");
            }
        }

        internal static string PlayerName(ulong clientId) {
            Look();
            try {
                // Falls back to "client <id>" when no name is available.
                return _playerName?.Invoke(clientId) ?? $"client {clientId}";
            } catch {
                return $"client {clientId}";
            }
        }
    }
}
