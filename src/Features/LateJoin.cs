using System;
using SimpleSell.Core;
using Unity.Netcode;

namespace SimpleSell.Features;

/// <summary>
/// Late join: with AllowLateJoin on, the host lets players join after the game has started while
/// the ship is in orbit (the window). The LateJoin* patches hide the started flag during approval,
/// keep the Steam lobby and keep it joinable while the window is open.
/// </summary>
internal static class LateJoin
{
    internal static bool Enabled => ModConfig.AllowLateJoin.Value;

    /// <summary>The ship is in orbit, between moons.</summary>
    internal static bool InOrbit() => StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase;

    internal static bool WindowOpen() => Enabled && InOrbit();

    /// <summary>Why a join after the game started is still refused; null when there is no better reason than vanilla's.</summary>
    internal static string RefusalReason()
    {
        if (!Enabled) return "The game has started and this lobby doesn't allow late joins.";
        if (!InOrbit()) return "The ship is on a moon. Late joins open when it is back in orbit — try again then.";
        return null;
    }

    /// <summary>Opens or closes the Steam lobby for joining to match the window (host only).</summary>
    internal static void Refresh(bool announce)
    {
        try
        {
            var mgr = GameNetworkManager.Instance;
            var net = NetworkManager.Singleton;
            if (mgr == null || net == null || !net.IsHost || !Enabled || !mgr.gameHasStarted) return;
            bool open = WindowOpen();
            mgr.SetLobbyJoinable(open);
            if (announce) ChatUtil.Send(open ? "Late join: open (in orbit)." : "Late join: closed until the ship is back in orbit.", false);
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LateJoin.Refresh] {e}"); }
    }
}

/// <summary>
/// Brings a player who joined after the game started up to date: the host's credits and
/// dropship count are sent again once the client is connected.
/// </summary>
internal static class LateJoinSync
{
    internal static void OnHostClientConnected(ulong clientId)
    {
        try
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsHost || clientId == net.LocalClientId || GameNetworkManager.Instance?.gameHasStarted != true) return;
            var term = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (term == null) return;
            RpcFirewall.ToSendStage(term);
            term.SyncGroupCreditsClientRpc(term.groupCredits, term.numberOfItemsInDropship);
            Plugin.Logger.LogInfo($"[LateJoin] brought client {clientId} up to date: {term.groupCredits} credits, {term.numberOfItemsInDropship} item(s) in the dropship.");
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LateJoinSync] {e}"); }
    }
}
