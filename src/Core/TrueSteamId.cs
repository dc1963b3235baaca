/*
 * Finds the SteamId a netcode client actually connected with by reading the transport's private
 * connection table through reflection, and parses the id a client claims in its join payload for
 * comparison. For maps a client id to a transport id with TransportIdFor, looks up that key (or
 * the raw client id) in the connectedClients dictionary, and reads the entry's steamId field. Of
 * and LogJoin build on For. Every member returns 0 or the unmapped id instead of throwing. The
 * reflected members are looked up once and cached in static fields shared by all calls.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace SimpleSell.Core;

/// <summary>
/// The SteamId a client's connection was verified with, as the transport
/// recorded it — not the number the client reports inside its own messages.
/// The transport's connectedClients map holds an entry with a steamId field
/// per connection.
///
/// Why it matters: a modified client can send any SteamId it likes in its
/// join payload, so a ban keyed to the reported id is bypassed by one edited
/// handshake.
///
/// Degrades to 0 when the transport exposes no identities: callers fall back
/// to the self-reported id.
/// </summary>
internal static class TrueSteamId
{
    /// <summary>
    /// Cached reflection handles. _looked is set before the lookup, so a failed lookup is not
    /// retried and its warning is logged only once.
    /// </summary>
    private static FieldInfo _connectedClients;
    private static FieldInfo _clientSteamId;
    private static bool _looked;

    /// <summary>
    /// The connection manager's map from a netcode client id to the
    /// transport's own id (ConnectionManager.ClientIdToTransportId).
    /// </summary>
    private static MethodInfo _clientIdToTransportId;
    private static PropertyInfo _connectionManager;
    /// <summary>
    /// The same once-only rule applies to the connection manager lookup.
    /// </summary>
    private static bool _lookedMap;

    private static ulong TransportIdFor(ulong clientId)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null)
            {
                return clientId;
            }
            if (!_lookedMap)
            {
                _lookedMap = true;
                // Resolved by name through Harmony's AccessTools, so a Netcode build without this
                // property or method gives null, and the client id is then used unchanged.
                _connectionManager = AccessTools.Property(typeof(NetworkManager), "ConnectionManager");
                var managerType = _connectionManager?.PropertyType;
                _clientIdToTransportId = managerType != null
                    ? AccessTools.Method(managerType, "ClientIdToTransportId", new[] { typeof(ulong) })
                    : null;
                if (_clientIdToTransportId == null)
                {
                    Plugin.Logger.LogWarning("[TrueSteamId] no client-to-transport id map on this Netcode; trying the client id as-is.");
                }
            }
            var cm = _connectionManager?.GetValue(nm);
            if (cm == null || _clientIdToTransportId == null)
            {
                return clientId;
            }
            return (ulong)_clientIdToTransportId.Invoke(cm, new object[] { clientId });
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[TrueSteamId] couldn't map client {clientId} to a transport id: {e.Message}");
            return clientId;
        }
    }

    /// <summary>
    /// The verified SteamId for a netcode client id, straight from the transport's
    /// connection record. 0 when the transport has no client map or no entry for
    /// the client.
    /// </summary>
    internal static ulong For(ulong clientId)
    {
        try
        {
            // With no NetworkManager or transport there is no verified identity: the result is 0
            // and the caller falls back.
            var transport = NetworkManager.Singleton?.NetworkConfig?.NetworkTransport;
            if (transport == null)
            {
                return 0;
            }
            if (!_looked)
            {
                _looked = true;
                // The field handles come from the type of the first transport seen and are reused
                // for every later call.
                _connectedClients = AccessTools.Field(transport.GetType(), "connectedClients");
                // The field's type must have exactly two generic arguments; the second, the
                // per-connection record type, is where steamId is looked up.
                var entryType = _connectedClients?.FieldType.GetGenericArguments() is { Length: 2 } typeArgs ? typeArgs[1] : null;
                _clientSteamId = entryType != null ? AccessTools.Field(entryType, "steamId") : null;
                if (_connectedClients == null || _clientSteamId == null)
                {
                    Plugin.Logger.LogWarning("[TrueSteamId] this transport doesn't expose Steam identities; bans fall back to the id the client reports.");
                }
            }
            if (_connectedClients == null || _clientSteamId == null)
            {
                return 0;
            }

            // Read as a non-generic IDictionary, so the key and record types need not be known at
            // compile time.
            var map = _connectedClients.GetValue(transport) as IDictionary;
            if (map == null)
            {
                return 0;
            }
            // Keyed by the transport id, else by the client id directly.
            ulong transportId = TransportIdFor(clientId);
            object connection = map.Contains(transportId) ? map[transportId]
                               : map.Contains(clientId) ? map[clientId]
                               : null;
            if (connection is null)
            {
                return 0;
            }
            // The field value is unboxed as ulong; any other type throws, and the catch below
            // returns 0.
            return (ulong)_clientSteamId.GetValue(connection);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[TrueSteamId.For] {e}");
            return 0;
        }
    }

    /// <summary>
    /// The best identity available for a player: the transport-verified one when
    /// exposed, else the value the client self-reported in PlayerControllerB.
    /// </summary>
    internal static ulong Of(PlayerControllerB player)
    {
        if (player == null)
        {
            return 0;
        }
        // actualClientId is the netcode client id that For uses as its key.
        ulong verified = For(player.actualClientId);
        // Transport info unavailable for this client: fall back to what the game
        // exposes for it.
        return verified != 0 ? verified : player.playerSteamId;
    }

    /// <summary>
    /// Parses the claimed account off a join payload ("id,steam,...") without
    /// constructing the game's join message type. 0 when the payload doesn't
    /// match that shape.
    /// </summary>
    internal static ulong Claimed(byte[] payload)
    {
        try
        {
            // A null payload decodes to an empty string, which splits into one part and gives 0.
            // Example: the ASCII bytes of "7,42,x" split into 7, 42 and x, so the claim is 42; a
            // second field that is not a plain number also gives 0.
            string[] parts = Encoding.ASCII.GetString(payload ?? Array.Empty<byte>()).Split(',');
            return parts.Length >= 2 && ulong.TryParse(parts[1], out ulong steamId) ? steamId : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Logs what a joining client claimed against what the connection verifies,
    /// for every join — permitted or refused.
    /// </summary>
    internal static void LogJoin(ulong clientId, ulong claimed)
    {
        // There are three outcomes: no verified id (info), a match (info) or a mismatch (warning).
        // Nothing here allows or blocks the join.
        ulong verified = For(clientId);
        if (verified == 0)
        {
            Plugin.Logger.LogInfo($"[Identity] client {clientId} claims {claimed}; Steam identity unavailable.");
        }
        else if (verified == claimed)
        {
            Plugin.Logger.LogInfo($"[Identity] client {clientId} is {verified} (claim matches Steam).");
        }
        else
        {
            Plugin.Logger.LogWarning($"[Identity] client {clientId} claims {claimed} but Steam says {verified}. " +
                          $"That is a client lying about who it is.");
        }
    }
}
