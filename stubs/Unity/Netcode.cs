// Stand-in for the engine's networking library (Unity.Netcode): one host process with a list of
// connected clients, object ids given on Spawn, and object references resolved through them.
// A remote client's server RPC reaches the host through the game type's static
// __rpc_handler_<id>(target, reader, rpcParams), id = XXHash.Hash32 of the RPC's name; a client
// RPC sent to chosen clients is printed as a line for each of them ("[to client N] …").
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public abstract class NetworkTransport : MonoBehaviour { }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>A named message arrives: the handler registered under that name's hash runs.</summary>
        public void InvokeNamedMessage(ulong hash, ulong sender, FastBufferReader reader, int serializedHeaderSize = 0)
        {
            // A name matches by either its 32-bit or its 64-bit hash here, while Netcode uses only
            // the hash size that its NetworkConfig selects.
            foreach (var h in _handlers)
                if (XXHash.Hash64(h.Key) == hash || XXHash.Hash32(h.Key) == hash) h.Value(sender, reader);
        }

        /// <summary>An unnamed message arrives: nobody here listens for them.</summary>
        public void InvokeUnnamedMessage(ulong clientId, FastBufferReader reader, int serializedHeaderSize = 0) { }
    }

    public static class XXHash
    {
        public static uint Hash32(string text) => System.IO.Hashing.XxHash32.HashToUInt32(System.Text.Encoding.UTF8.GetBytes(text));
        public static ulong Hash64(string text) => System.IO.Hashing.XxHash64.HashToUInt64(System.Text.Encoding.UTF8.GetBytes(text));
    }

    public enum RpcDelivery { Reliable, Unreliable }

    public struct FastBufferWriter
    {
        public struct ForPrimitives { }
        /// <summary>
        /// Arguments are kept as boxed objects in a list, not serialized to bytes, so that
        /// __endSendClientRpc can print the string arguments.
        /// </summary>
        internal List<object> Values;
        public void WriteValueSafe(string s, bool oneByteChars = false) => (Values ??= new List<object>()).Add(s);
        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) => (Values ??= new List<object>()).Add(value);
    }

    /// <summary>The connection manager's map of client ids to the transport's ids (the same numbers here).</summary>
    public class NetworkConnectionManager
    {
        internal ulong ClientIdToTransportId(ulong clientId) => clientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }
        public const ulong ServerClientId = 0;

        public bool IsHost { get; set; }
        public bool IsServer { get; set; }
        public bool IsClient { get; set; }
        public bool IsListening { get; set; }
        public ulong LocalClientId { get; set; }
        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; set; } = new CustomMessagingManager();
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        internal NetworkConnectionManager ConnectionManager { get; } = new NetworkConnectionManager();
        internal ulong NextObjectId = 1;
        internal readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();

        /// <summary>Starts a host session: this process is server and client 0.</summary>
        public bool StartHost()
        {
            Singleton = this;
            IsHost = IsServer = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            return true;
        }

        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>Client RPC lines delivered to single clients ("[to client N] …"), oldest first.</summary>
        public static readonly List<string> ClientLines = new List<string>();

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, "");
        public void DisconnectClient(ulong clientId, string reason)
        {
            // This does not require the caller to be the server, which Netcode enforces with an
            // exception, and the disconnect callback fires at once in this call.
            if (!ConnectedClients.Remove(clientId)) return;
            Console.WriteLine($"[net] client {clientId} disconnected{(string.IsNullOrEmpty(reason) ? "" : ": " + reason)}");
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        public class ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
            public bool Pending;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            // Without a network manager, this stub still marks the object spawned and uses the
            // engine's instance id as its network id, while Netcode refuses to spawn the object.
            NetworkObjectId = nm != null ? nm.NextObjectId++ : (ulong)GetInstanceID();
            if (nm != null) nm.Spawned[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton?.Spawned.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage { None, Send, Execute }
        public __RpcExecStage __rpc_exec_stage;

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
            => new FastBufferWriter { Values = new List<object>() };

        /// <summary>The client RPC reaches each target client: printed as a line for that client.</summary>
        public void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            // Nothing goes over a transport: each target id gets a printed and recorded line
            // holding only the RPC's string arguments. A null target list makes no line here,
            // while Netcode then sends to every client.
            foreach (ulong id in clientRpcParams.Send.TargetClientIds ?? new ulong[0])
            {
                string line = $"[to client {id}] " + string.Join(" ", bufferWriter.Values.FindAll(v => v is string));
                NetworkManager.ClientLines.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    public struct NetworkObjectReference
    {
        private readonly ulong _id;
        /// <summary>
        /// A null object gives id 0 here, and an object that is not spawned is accepted, while
        /// Netcode throws for both.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { _id = networkObject != null ? networkObject.NetworkObjectId : 0; }
        public ulong NetworkObjectId => _id;

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager ?? NetworkManager.Singleton;
            if (nm == null || !nm.Spawned.TryGetValue(_id, out var found) || found == null) return false;
            networkObject = found;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject)
            => new NetworkObjectReference(gameObject.GetComponent<NetworkObject>());
    }

    public struct FastBufferReader
    {
        private readonly object[] _values;
        private int _next;
        public FastBufferReader(params object[] values) { _values = values; _next = 0; }
        /// <summary>
        /// The next boxed value is taken in order by a cast, not decoded from bytes, so a value of
        /// another type throws InvalidCastException.
        /// </summary>
        public void ReadValueSafe<T>(out T value) { value = (T)_values[_next++]; }
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }
    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }
    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }
    public struct __RpcParams
    {
        public ServerRpcParams Server;
        public ClientRpcParams Client;
    }
}
