// Stand-in for the platform SDK (Steamworks, Steamworks.Data) and the engine networking's Steam
// transport: a lobby with its data (each change printed: "[lobby] data key = value") and its
// members, and a transport that records the Steam id each connection was verified with.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public enum Result { None = 0, OK = 1, Fail = 2 }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        private sealed class State
        {
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly HashSet<ulong> Members = new HashSet<ulong>();
        }

        private readonly State _state;
        public Lobby(ulong id, ulong ownerSteamId) { Id = id; _state = new State(); _state.Members.Add(ownerSteamId); }

        public ulong Id { get; }
        public int MemberCount => _state.Members.Count;
        /// <summary>A player enters the lobby (Steam's part, before the member-joined callback).</summary>
        public void AddMember(ulong steamId) => _state.Members.Add(steamId);
        public string GetData(string key) => _state.Data.TryGetValue(key, out var v) ? v : "";
        public bool SetData(string key, string value)
        {
            if (GetData(key) != value) Console.WriteLine($"[lobby] data {key} = {value}");
            _state.Data[key] = value;
            return true;
        }
        public void SetPublic() { }
        public void SetFriendsOnly() { }
        public void SetPrivate() { }
    }
}

namespace Unity.Netcode.Transports
{
    /// <summary>The Steam transport: each connection's Steam id, as Steam verified it.</summary>
    public class SteamTransport : NetworkTransport
    {
        public class Connection { public ulong steamId; }

        private readonly Dictionary<ulong, Connection> connectedClients = new Dictionary<ulong, Connection>();

        /// <summary>A client's connection arrives, verified by Steam as the given account.</summary>
        public void Connect(ulong clientId, ulong steamId) => connectedClients[clientId] = new Connection { steamId = steamId };
    }
}
