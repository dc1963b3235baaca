using SimpleSell.Core;

namespace SimpleSell
{
    /// <summary>Public read helpers for companion plugins.</summary>
    public static class WhitelistInfo
    {
        /// <summary>True if SimpleSell's SimpleLobby bridge says this Steam ID is whitelisted.</summary>
        public static bool IsWhitelisted(ulong steamId) => LobbyBridge.IsWhitelisted(steamId);
    }
}
