using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using SimpleSell.Commands;
using SimpleSell.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Features;

/// <summary>
/// Lobby rule enforcement: flags clients sending networked mod traffic and warns about or kicks them
/// according to the guard mode, bans senders of forged RPCs, and reports desk beams that were blocked.
/// </summary>
internal static class LobbyGuard
{
    private static float _lastBeamAlert;
    private static int _beamBlockedSinceAlert;

    private static readonly HashSet<ulong> _flagged = new();

    private static readonly HashSet<ulong> _kicking = new(); // clients mid-kick, so repeated detections don't stack kicks

    internal static IReadOnlyCollection<ulong> Flagged => _flagged;

    internal static bool IsFlagged(ulong clientId) => _flagged.Contains(clientId);

    private static HashSet<ulong> _suiteHashes;

    /// <summary>True if this CustomMessagingManager hash is one of the suite's own named messages
    /// (checked under both the 32-bit and the 64-bit hash).</summary>
    internal static bool IsSuiteMessage(ulong hash)
    {
        // The hash set is built once, on first use, and reused for every later lookup.
        try
        {
            if (_suiteHashes == null)
            {
                _suiteHashes = new HashSet<ulong>();
                string[] names =
                {
                    "SimpleSuite.Hello", "SimpleSuite.Verdict", "SimpleSuite.Spray", "SimpleSuite.SprayMine", "SimpleSuite.SprayWho",
                    "SimpleBlackBox.Hello", "SimpleBlackBox.Verdict",
                    "SimpleHQ.Hello", "SimpleHQ.Place", "SimpleHQ.PlaceAck", "SimpleHQ.ChatClear", "SimpleHQ.Pvp",
                    "SimpleWeather.Hello", "SimpleWeather.Verdict",
                };
                foreach (var name in names)
                {
                    // Both the 32-bit and 64-bit hashes of each name go in, so a lookup matches
                    // whichever width the incoming hash was computed with.
                    _suiteHashes.Add(XXHash.Hash32(name));
                    _suiteHashes.Add(XXHash.Hash64(name));
                }
            }
            return _suiteHashes.Contains(hash);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[LobbyGuard.IsSuiteMessage] {e}");
            // If the set cannot be built or checked, the message is treated as not belonging to
            // the suite.
            return false;
        }
    }

    internal static bool Whisper(ulong clientId, string text) => SimpleSell.Features.Whisper.To(clientId, text, true);


    internal static void Reset()
    {
        _flagged.Clear();
        _beamBlockedSinceAlert = 0;
        _kicking.Clear();
        RpcFirewall.Reset();
    }

    // ---------------- Forged-RPC automatic ban ----------------
    // The Firewall reports the sender of a forged suite/mod RPC here; the sender is banned by
    // Steam id (unless whitelisted) and kicked.

    /// <summary>Auto-ban the sender of a forged suite/mod RPC. Marks them a modded client, so the
    /// normal guard-mode rules apply to anything else they send.</summary>
    internal static void AutoBan(ulong clientId, PlayerControllerB player, string reason)
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // Only the host enforces this, and it never bans or kicks itself.
            if (nm == null || !nm.IsHost || clientId == nm.LocalClientId) return;
            string who = player != null && !string.IsNullOrEmpty(player.playerUsername) ? player.playerUsername : ResolveName(clientId);
            // Prefer the Steam id verified from the connection; fall back to the one the player claims.
            ulong verified = TrueSteamId.For(clientId);
            ulong claimed = player != null && player.playerSteamId != 0 ? player.playerSteamId : 0UL;
            // The verified id wins over the claimed one. If neither is known, id stays 0 and only
            // a kick follows.
            ulong id = verified != 0 ? verified : claimed;
            // Never ban a whitelisted id; the one checked is the id banned, as a claimed id can be forged.
            bool safe = PersistedIdList.Whitelist.Contains(id);
            // A whitelist hit stops the whole step: no ban, no flag and no kick.
            if (safe)
            {
                Plugin.Logger.LogWarning($"[RpcFirewall] NOT banning {who} ({id}): whitelisted. Refused only. Reason: {reason}");
                ChatUtil.SendPrivate($"⚠ Whitelisted {who} sent a forged RPC ({reason}). Refused, not banned.");
                return;
            }
            if (id != 0)
            {
                PersistedIdList.Bans.Add(id, who + " (auto: forged RPC)");
                // When the claimed id differs from the verified one, both go on the ban list, so a
                // rejoin under either id is caught; a whitelisted claimed id stays off it.
                if (claimed != 0 && claimed != id && !PersistedIdList.Whitelist.Contains(claimed))
                    PersistedIdList.Bans.Add(claimed, who + " (auto: forged RPC, claimed id)");
                Plugin.Logger.LogWarning($"[RpcFirewall] AUTO-BAN {who} steam {id}"
                    + (claimed != 0 && claimed != id ? $" (+claimed {claimed})" : "") + $" client {clientId}: {reason}. /unban {who} to lift; [Firewall] BanForgedRpc = false to stop auto-bans.");
                ChatUtil.SendPrivate($"⚠ Auto-banned {who}: {reason}. /unban {who} to lift.");
            }
            else
            {
                Plugin.Logger.LogWarning($"[RpcFirewall] {who} (client {clientId}) has no Steam id: kicking without a persistent ban. {reason}");
                ChatUtil.SendPrivate($"⚠ Kicked {who}: {reason} (no Steam id to ban).");
            }
            // Flagging here means a later OnModdedTraffic call for this client counts as a repeat.
            // It skips the first-time warning and only kicks in kick mode.
            _flagged.Add(clientId); // their other traffic is then treated as modded (warn/kick per mode)
            // Add returns false while a kick coroutine for this client is still running, so a
            // second forged RPC does not start another one.
            if (_kicking.Add(clientId))
                CoroutineRunner.Instance.StartCoroutine(KickWhenReady(clientId, who));
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.AutoBan] {e}"); }
    }

    internal static void OnModdedTraffic(ulong sender, string kind)
    {
        try
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) return; // host only
            // The host's own traffic is never flagged.
            if (sender == nm.LocalClientId) return;
            // Add is true only the first time a client is seen, so the chat warning goes out once
            // per client until Reset.
            bool fresh = _flagged.Add(sender);
            if (fresh)
            {
                string who = ResolveName(sender);
                ChatUtil.Send($"⚠ {who} is running networked mods ({kind}).", false);
                if (ModConfig.GuardMode.Value == GuardEnforcement.Kick)
                {
                    if (Kick(sender)) ChatUtil.Send($"Auto-kicked {who} (guard mode: kick).", false);
                }
                else
                    ChatUtil.Send($"Guard mode is warn — /kick {who} or /guard kick to enforce.", false);
            }
            else if (ModConfig.GuardMode.Value == GuardEnforcement.Kick)
            {
                // Repeat detections only kick in kick mode. Warn mode stays silent after the first
                // message.
                Kick(sender); // already warned; if they're still around, keep trying
            }
        }
        catch (System.Exception e) { Plugin.Logger.LogError($"[LobbyGuard.OnModdedTraffic] {e}"); }
    }

    internal static void OnDeskBeamBlocked(GrabbableObject obj, float dist, ulong? sender = null)
    {
        // Every blocked beam is counted and logged, even when the chat alert is throttled below.
        DeskReturnCommands.NoteBlocked(obj);
        _beamBlockedSinceAlert++;
        string who = sender != null ? $" by {ResolveName(sender.Value)} (client {sender.Value}, steam {TrueSteamId.For(sender.Value)})" : "";
        Plugin.Logger?.LogWarning($"[LobbyGuard] blocked desk beam{who}: {(obj != null ? obj.name : "?")} from {dist:F0}m away.");
        if (sender != null) OnModdedTraffic(sender.Value, "desk beam");
        // Alerts are throttled to one per 5 seconds of real time, and the counter keeps growing
        // until an alert is sent. For example, 12 items blocked within 5 seconds of the last alert
        // give no message. The next block after the window sends "Blocked 13 item(s)" and resets
        // the counter.
        if (Time.realtimeSinceStartup - _lastBeamAlert < 5f) return; // one alert covers the burst; it happens once per item
        _lastBeamAlert = Time.realtimeSinceStartup;
        ChatUtil.Send($"⚠ Blocked {_beamBlockedSinceAlert} item(s) beamed to the sell desk by a modded client. " +
                      "/players to review. They go back on the ship by themselves.", false);
        _beamBlockedSinceAlert = 0;
    }

    internal static string ResolveName(ulong clientId)
    {
        var player = FindByClientId(clientId);
        // Falls back to "client N" when the client has no controlled player or its name is empty.
        return player != null && !string.IsNullOrEmpty(player.playerUsername) ? player.playerUsername : $"client {clientId}";
    }

    internal static PlayerControllerB FindByClientId(ulong clientId)
    {
        var sor = StartOfRound.Instance;
        if (sor?.allPlayerScripts == null) return null;
        foreach (var pl in sor.allPlayerScripts)
            if (pl != null && pl.isPlayerControlled && pl.actualClientId == clientId) return pl;
        return null;
    }

    internal static bool Kick(ulong clientId)
    {
        try
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Returns false only for the local client or when there is no NetworkManager.
            if (nm == null || clientId == nm.LocalClientId) return false; // never ourselves
            var sor = StartOfRound.Instance;
            if (sor?.allPlayerScripts != null)
            {
                for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                {
                    var pl = sor.allPlayerScripts[i];
                    if (pl != null && pl.isPlayerControlled && pl.actualClientId == clientId)
                    {
                        // A client with a player slot is kicked through the game's own slot kick,
                        // which takes the slot index, not the client id.
                        sor.KickPlayer(i);
                        return true;
                    }
                }
            }
            // A client with no controlled player, for example one still connecting, is dropped at
            // the transport level instead. Both paths report success.
            nm.DisconnectClient(clientId, "Rejected by host.");
            return true;
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.Kick] {e}"); return false; }
    }

    private static bool ReadyToKick(ulong clientId)
    {
        try
        {
            var sor = StartOfRound.Instance;
            // A client counts as ready once it appears in ClientPlayerList.
            return sor?.ClientPlayerList != null && sor.ClientPlayerList.ContainsKey(clientId);
        }
        catch { return true; }
    }

    /// <summary>Waits (up to 10 seconds) until the client is in the player list, then announces
    /// the ban and kicks them.</summary>
    private static IEnumerator KickWhenReady(ulong clientId, string name)
    {
        // Polls every 0.25 s for at most 10 s of real time, about 40 checks, so a client that
        // never finishes connecting is still removed.
        float until = Time.realtimeSinceStartup + 10f;
        while (!ReadyToKick(clientId) && Time.realtimeSinceStartup < until)
            yield return new WaitForSecondsRealtime(0.25f);
        if (!ReadyToKick(clientId))
            Plugin.Logger.LogWarning($"[Ban] {name} never finished connecting; kicking anyway.");
        // The ban notice goes to public chat whether or not the client finished connecting.
        ChatUtil.Send($"⚠ {name} is banned: kicked.", false);
        Kick(clientId);
        // Removing the id only after the kick means any detection during the wait does not start a
        // second kick.
        _kicking.Remove(clientId); // a rejoin gets a fresh kick
    }

    /// <summary>Kicks every banned player currently on the ship (host only), once per stay.</summary>
    internal static void KickAnyBanned()
    {
        try
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            var sor = StartOfRound.Instance;
            // Does nothing unless this is the host, the player list exists and the ban list is
            // non-empty.
            if (nm == null || !nm.IsHost || sor?.allPlayerScripts == null || PersistedIdList.Bans.Count == 0) return;
            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            foreach (var pl in sor.allPlayerScripts)
            {
                if (pl == null || !pl.isPlayerControlled || pl == localPlayer) continue;
                // This check uses only the Steam id the player claims. Players with no Steam id
                // (0) are skipped.
                if (pl.playerSteamId == 0 || !PersistedIdList.Bans.Contains(pl.playerSteamId)) continue;
                // The same _kicking set is shared with AutoBan, so a player being kicked by either
                // path is not queued twice.
                if (!_kicking.Add(pl.actualClientId)) continue; // one kick per stay; a rejoin is a new entry
                Plugin.Logger.LogInfo($"[Ban] {pl.playerUsername} ({pl.playerSteamId}) is banned: kicking.");
                CoroutineRunner.Instance.StartCoroutine(KickWhenReady(pl.actualClientId, pl.playerUsername));
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.KickAnyBanned] {e}"); }
    }
}

/// <summary>Lobby tag control: /lobby hide strips the mod tag so the lobby presents as vanilla; showing it again restores
/// the saved tag. Also sets lobby visibility and name.</summary>
internal static class LobbyTagFeature
{
    private static readonly string[] ModTagKeys = { "dmods" };
    private static readonly Dictionary<string, string> _saved = new();
    internal static bool Hidden { get; private set; }

    internal static void Apply(bool hide, Steamworks.Data.Lobby? lobbyOverride = null)
    {
        try
        {
            var lobby = lobbyOverride ?? GameNetworkManager.Instance?.currentLobby;
            if (lobby == null) { ChatUtil.Send("No active lobby.", false); return; }
            var current = lobby.Value;
            if (hide)
            {
                foreach (string key in ModTagKeys)
                {
                    string tag = current.GetData(key);
                    // Only non-empty values other than the placeholder are saved, so restoring never
                    // writes an empty tag or the placeholder back.
                    if (!string.IsNullOrEmpty(tag) && tag != "f") _saved[key] = tag;
                    // "f" is written whether or not the key had a value before.
                    current.SetData(key, "f");
                }
                Hidden = true;
                ChatUtil.Send("Lobby now presents as vanilla.", false);
            }
            else
            {
                // Restores only what a hide saved, then clears the saved copy. Showing without an
                // earlier hide changes no lobby data.
                foreach (var kv in _saved) current.SetData(kv.Key, kv.Value);
                _saved.Clear();
                Hidden = false;
                ChatUtil.Send("Lobby mod tag restored.", false);
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LobbyTagFeature] {e}"); }
    }

    internal static void Status()
    {
        ChatUtil.Send((Hidden ? "Lobby tag: HIDDEN (presenting as vanilla)." : "Lobby tag: visible (normal modded tag).")
                      + " Visibility: " + _visibility + ".", false);
        try
        {
            var lobbyOpt = GameNetworkManager.Instance?.currentLobby;
            if (lobbyOpt == null) { ChatUtil.Send("⚠ No Steam lobby exists right now — nobody can join or be invited. Vanilla closes it at your first landing, and it stays closed until a new lobby.", false); Plugin.Logger.LogWarning("[LobbyStatus] currentLobby is null."); return; }
            var current = lobbyOpt.Value;
            string joinable = current.GetData("joinable"); string vers = current.GetData("vers"); int members = current.MemberCount;
            // The checks run in order: a refused join is reported before a full lobby, and a lobby
            // counts as full at 4 members.
            string verdict = joinable == "false" ? "joiners WILL be refused"
                           : members >= 4 ? "lobby is FULL (4)"
                           : "a joiner should get in";
            ChatUtil.Send($"Steam lobby: joinable=\"{joinable}\" · members {members}/4 · vers {vers} → {verdict}.", false);
            Plugin.Logger.LogInfo($"[LobbyStatus] id={current.Id} joinable=\"{joinable}\" members={members} vers=\"{vers}\" " +
                                  $"lateJoin={ModConfig.AllowLateJoin.Value} window={LateJoin.InOrbit()}");
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LobbyTagFeature.Status] {e}"); }
    }

    private static string _visibility = "(unchanged)";

    internal static void SetVisibility(string mode)
    {
        try
        {
            var lobby = GameNetworkManager.Instance?.currentLobby;
            if (lobby == null)
            {
                // No Steam lobby right now: only record the choice in the host settings.
                var hs = GameNetworkManager.Instance?.lobbyHostSettings;
                // With no lobby, an unknown mode also gets "No active lobby." rather than the
                // usage text.
                if (hs == null || (mode != "public" && mode != "friends" && mode != "private")) { ChatUtil.Send("No active lobby.", false); return; }
                // Only "public" sets the flag. Friends and private both leave it false.
                hs.isLobbyPublic = mode == "public";
                _visibility = mode;
                ChatUtil.Send(mode == "public"
                              ? "The Steam lobby is already closed (the game has started), so nobody new can join. Marked as public."
                              : "The Steam lobby is already closed (the game has started), so nobody new can join. Marked as " + (mode == "friends" ? "friends only" : "private") + ".", false);
                return;
            }
            var current = lobby.Value;
            switch (mode)
            {
                case "public": current.SetPublic(); break;
                case "friends": current.SetFriendsOnly(); break;
                case "private": current.SetPrivate(); break;
                // An unknown mode returns before _visibility or the host settings change.
                default: ChatUtil.Send("Usage: /lobby public | friends | private", false); return;
            }
            _visibility = mode;
            // Keep the host settings' public flag in step with the lobby's visibility.
            if (GameNetworkManager.Instance.lobbyHostSettings != null)
                GameNetworkManager.Instance.lobbyHostSettings.isLobbyPublic = mode == "public";
            string extra = "";
            if (GameNetworkManager.Instance.gameHasStarted)
                extra = ModConfig.AllowLateJoin.Value
                    ? (LateJoin.InOrbit() ? " Late join is on and we're in orbit — a friend can join now." : " Late join is on, but the window only opens in orbit.")
                    : " The run has started and late join is OFF — /lobby late on to allow joins.";
            ChatUtil.Send("Lobby visibility: " + mode + "." + extra, false);
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LobbyTagFeature.SetVisibility] {e}"); }
    }

    internal static string VisibilityStatus => _visibility;

    internal static void Rename(string newName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(newName)) { ChatUtil.Send("Usage: /lobby name <new name>", false); return; }
            var lobby = GameNetworkManager.Instance?.currentLobby;
            if (lobby == null) { ChatUtil.Send("No active lobby.", false); return; }

            // The name is trimmed, then cut to at most 255 UTF-8 bytes before it goes to Steam.
            newName = ClampUtf8(newName.Trim(), 255);
            if (!lobby.Value.SetData("name", newName)) { ChatUtil.Send("Steam refused that lobby name.", false); return; }
            // Keep the game's own copy in sync.
            GameNetworkManager.Instance.steamLobbyName = newName;
            ChatUtil.Send("Lobby renamed to \"" + newName + "\" — new browsers see it immediately."
                          + (newName.Length > 40 ? " (The game's lobby list shows only the first 40 characters.)" : ""), false);
        }
        catch (Exception e) { Plugin.Logger.LogError($"[LobbyTagFeature.Rename] {e}"); }
    }

    /// <summary>Longest prefix of s that fits within maxBytes of UTF-8, on a whole-character boundary.</summary>
    internal static string ClampUtf8(string s, int maxBytes)
    {
        var enc = System.Text.Encoding.UTF8;
        // The common short case returns the input unchanged, with no copying.
        if (enc.GetByteCount(s) <= maxBytes) return s;
        int len = s.Length;
        while (len > 0 && enc.GetByteCount(s.Substring(0, len)) > maxBytes) len--;
        // If the cut leaves a high surrogate at the end, it is dropped too, so the result never
        // ends in half a pair.
        if (len > 0 && char.IsHighSurrogate(s[len - 1])) len--; // don't cut an emoji in half
        return s.Substring(0, len);
    }
}

/// <summary>Tracks every distinct player seen this session (steam id + name) into a persistent log, so players
/// can be found by name or listed by recency even when they aren't here right now.</summary>
internal static class PlayerJoinLog
{
    private static readonly string LogPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "SimpleSell.playerlog.txt");
    /// <summary>
    /// Steam ids already written this session. It keeps each player to one line per session until
    /// ResetSession.
    /// </summary>
    private static readonly HashSet<ulong> _loggedThisSession = new();

    internal static void ResetSession() => _loggedThisSession.Clear();

    /// <summary>Appends anyone on the ship right now (other than the local player) whose steam id
    /// hasn't already been logged this session.</summary>
    internal static void LogLobbyPlayers()
    {
        try
        {
            var sor = StartOfRound.Instance;
            if (sor?.allPlayerScripts == null) return;
            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            foreach (var pl in sor.allPlayerScripts)
            {
                if (pl == null || !pl.isPlayerControlled || pl == localPlayer) continue;
                // Players without a Steam id are never logged, since the id is the key.
                if (pl.playerSteamId == 0) continue;
                if (!_loggedThisSession.Add(pl.playerSteamId)) continue;
                // Each line is "time|steamId|name". The name is written as-is.
                System.IO.File.AppendAllText(LogPath, $"{System.DateTime.Now:yyyy-MM-dd HH:mm}|{pl.playerSteamId}|{pl.playerUsername}\r\n");
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[PlayerJoinLog] {e}"); }
    }

    internal static List<(ulong steamId, string name, string lastSeen)> FindByName(string query)
    {
        var results = new List<(ulong, string, string)>();
        try
        {
            if (!System.IO.File.Exists(LogPath) || string.IsNullOrWhiteSpace(query)) return results;
            // Matching ignores case and everything except letters and digits, so "mr bean" finds
            // "Mr.Bean_1".
            string squashed = Squash(query);
            var seen = new HashSet<ulong>();
            // reverse: most recent entries first
            foreach (var line in System.Linq.Enumerable.Reverse(System.IO.File.ReadAllLines(LogPath)))
            {
                var parts = line.Split('|');
                // At least 3 fields are needed. A name containing '|' is matched only on its text
                // up to the first '|'.
                if (parts.Length < 3) continue;
                if (!ulong.TryParse(parts[1], out ulong steamId)) continue;
                if (!Squash(parts[2]).Contains(squashed)) continue;
                // The file is read newest first, so each player appears once, with their latest
                // name and time.
                if (!seen.Add(steamId)) continue;
                results.Add((steamId, parts[2], parts[0]));
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[PlayerJoinLog.FindByName] {e}"); }
        return results;
    }

    private static string Squash(string s) => new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where((s ?? "").ToLowerInvariant(), char.IsLetterOrDigit)));

    /// <summary>Most recent first. exclude filters out the given steam ids.</summary>
    internal static List<(ulong steamId, string name, string lastSeen)> Recent(int count, HashSet<ulong> exclude)
    {
        var results = new List<(ulong, string, string)>();
        try
        {
            if (!System.IO.File.Exists(LogPath)) return results;
            var seen = new HashSet<ulong>();
            foreach (var line in System.Linq.Enumerable.Reverse(System.IO.File.ReadAllLines(LogPath)))
            {
                var parts = line.Split('|');
                // Unlike FindByName, this needs exactly 3 fields, so lines whose name contains '|'
                // are skipped here.
                if (parts.Length != 3) continue;
                // Unparsable ids and id 0 are skipped.
                if (!ulong.TryParse(parts[1], out ulong steamId) || steamId == 0) continue;
                if (exclude != null && exclude.Contains(steamId)) continue;
                if (!seen.Add(steamId)) continue;
                results.Add((steamId, parts[2], parts[0]));
                // Stops once count distinct players are collected. A count of 0 or less still
                // returns one entry when any line qualifies.
                if (results.Count >= count) break;
            }
        }
        catch (Exception e) { Plugin.Logger.LogError($"[PlayerJoinLog.Recent] {e}"); }
        return results;
    }
}
