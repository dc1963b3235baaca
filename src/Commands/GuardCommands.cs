using GameNetcodeStuff;
using SimpleSell.Core;
using SimpleSell.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace SimpleSell.Commands
{
    // /players, /playersids, /kick, /guard, /whitelist, /ban, /unban, /bans. Username
    // matching is case-insensitive and space-insensitive; ties list the candidates and
    // bail. Players are resolved among the lobby through StartOfRound.allPlayerScripts.
    internal static class GuardCommands
    {
        // Lobby players (excluding the host/local player) whose username matches a typed
        // fragment — case-insensitive, spaces ignored both sides.
        private static List<PlayerControllerB> FindLobbyPlayers(string partial)
        {
            var found = new List<PlayerControllerB>();
            var round = StartOfRound.Instance;
            // A whitespace-only fragment returns an empty list. If it got through, it would strip
            // down to "" and match every player.
            if (round?.allPlayerScripts == null || string.IsNullOrWhiteSpace(partial)) return found;

            var host = GameNetworkManager.Instance?.localPlayerController;
            // Spaces are stripped from the fragment as well as from each name, so "bob smith" and
            // "bobsmith" match the same player, and the match is a substring test rather than a
            // prefix test.
            string want = partial.Replace(" ", string.Empty).ToLowerInvariant();
            foreach (var player in round.allPlayerScripts)
            {
                // Empty slots and the host are skipped here, so kick, whitelist and ban can never
                // resolve to the host.
                if (player == null || !player.isPlayerControlled || player == host) continue;
                string name = (player.playerUsername ?? "").Replace(" ", string.Empty).ToLowerInvariant();
                // Every match is returned, so a short fragment can hit several players and callers
                // have to treat any count above one as ambiguous.
                if (name.Contains(want)) found.Add(player);
            }
            return found;
        }

        private static string Ambiguous(IEnumerable<string> names) =>
            "Ambiguous: " + string.Join(", ", names) + ". Be more specific.";

        // Who placed the ban, appended to the feedback chat line; empty when no invoker
        // is recorded.
        private static string ByLine() =>
            ChatUtil.InvokerName == null ? "" : " (banned by " + ChatUtil.InvokerName + ")";

        // /players — every lobby player, tagged as host, modded (flagged) or trusted
        // (whitelisted).
        internal static void Players()
        {
            try
            {
                var round = StartOfRound.Instance;
                if (round?.allPlayerScripts == null) { ChatUtil.Send("No lobby."); return; }

                var host = GameNetworkManager.Instance?.localPlayerController;
                var parts = new List<string>();
                foreach (var player in round.allPlayerScripts)
                {
                    if (player == null || !player.isPlayerControlled) continue;
                    // The host tag wins first, then modded, then trusted, so a flagged player who
                    // is also whitelisted still shows as [modded].
                    string tag = player == host ? " (host)"
                        : LobbyGuard.IsFlagged(player.actualClientId) ? " [modded]"
                        : PersistedIdList.Whitelist.Contains(player.playerSteamId) ? " [trusted]"
                        : "";
                    parts.Add(player.playerUsername + tag);
                }
                ChatUtil.SendChunked("Players: " + string.Join(", ", parts));
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GuardCommands.Players] {e}"); }
        }

        // /playersids — non-host lobby players with their Steam ids, plus up to five recent
        // joiners from PlayerJoinLog who are no longer in the lobby, so someone who left can
        // still be banned by id.
        internal static void PlayersIds()
        {
            try
            {
                var round = StartOfRound.Instance;
                if (round?.allPlayerScripts == null) { ChatUtil.Send("No lobby."); return; }

                var host = GameNetworkManager.Instance?.localPlayerController;
                var inLobby = new List<string>();
                var inLobbyIds = new HashSet<ulong>();
                foreach (var player in round.allPlayerScripts)
                {
                    if (player == null || !player.isPlayerControlled || player == host) continue;
                    inLobbyIds.Add(player.playerSteamId);
                    inLobby.Add($"{player.playerUsername} ({player.playerSteamId})");
                }
                ChatUtil.SendChunked(inLobby.Count == 0
                    ? "Nobody else in the lobby."
                    : "In lobby: " + string.Join(", ", inLobby));

                // Recent joiners not currently in the lobby.
                var recent = PlayerJoinLog.Recent(5, inLobbyIds);
                if (recent.Count > 0)
                    ChatUtil.SendChunked("Recent: " + string.Join(", ",
                        recent.Select(r => $"{r.name} ({r.id}, {r.firstSeen.Split(' ')[0]})")));
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GuardCommands.PlayersIds] {e}"); }
        }

        // /kick <name> — one-shot removal of a non-host lobby player via the game's own
        // StartOfRound.KickPlayer. They can rejoin.
        internal static void Kick(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /kick <player name>"); return; }

                var matches = FindLobbyPlayers(name);
                if (matches.Count == 0) { ChatUtil.Send($"No player matching \"{name}\"."); return; }
                if (matches.Count > 1)
                {
                    ChatUtil.Send(Ambiguous(matches.Select(p => p.playerUsername)));
                    return;
                }

                // The username is read before the kick, so the confirmation line can still name
                // the player after removal.
                string victim = matches[0].playerUsername;
                // KickPlayer is passed playerClientId, which is the slot index. The ban path
                // instead passes actualClientId to LobbyGuard.Kick.
                StartOfRound.Instance.KickPlayer((int)matches[0].playerClientId);
                ChatUtil.Send($"Kicked {victim}.");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GuardCommands.Kick] {e}"); }
        }

        // /guard [warn|kick] — what happens to players flagged for modded network traffic:
        // warn = alert only, kick = auto-remove. Anything else reports the current mode and
        // who is flagged.
        internal static void Guard(string sub)
        {
            // Any other value, including null or an empty string, leaves the mode unchanged and
            // falls through to the status report.
            switch (sub)
            {
                case "warn":
                    ModConfig.GuardMode.Value = GuardEnforcement.Warn;
                    ChatUtil.Send("Guard mode: warn (alerts only; desk beam-block stays on).");
                    return;
                case "kick":
                    ModConfig.GuardMode.Value = GuardEnforcement.Kick;
                    ChatUtil.Send("Guard mode: kick (modded network traffic auto-kicks — networked cosmetic mods included).");
                    return;
            }

            string names = LobbyGuard.Flagged.Count == 0
                ? "none"
                : string.Join(", ", LobbyGuard.Flagged.Select(LobbyGuard.ResolveName));
            ChatUtil.Send($"Guard mode: {ModConfig.GuardMode.Value}. Flagged: {names}. Desk beam-block: always on.");
        }

        // /whitelist add|remove|view
        internal static void Whitelist(string sub, string name)
        {
            try
            {
                switch (sub)
                {
                    case "add":
                        if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /whitelist add <player name>"); return; }

                        var matches = FindLobbyPlayers(name);
                        if (matches.Count == 0) { ChatUtil.Send($"No player matching \"{name}\" in the lobby."); return; }
                        if (matches.Count > 1)
                        {
                            ChatUtil.Send(Ambiguous(matches.Select(p => p.playerUsername)));
                            return;
                        }
                        var target = matches[0];
                        // No Steam id (LAN) = nothing to pin = refuse.
                        if (target.playerSteamId == 0)
                        {
                            ChatUtil.Send($"{target.playerUsername} has no Steam ID (LAN?) — can't whitelist.");
                            return;
                        }
                        // Add returns false for an id that is already listed, and that result
                        // picks the "already whitelisted" reply.
                        bool added = PersistedIdList.Whitelist.Add(target.playerSteamId, target.playerUsername);
                        ChatUtil.Send(added
                            ? $"Whitelisted {target.playerUsername} — they can use: {ModConfig.WhitelistedCommands.Value}."
                            : $"{target.playerUsername} was already whitelisted.");
                        return;

                    case "remove":
                        if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /whitelist remove <player name>"); return; }

                        // Removal searches the stored whitelist, not the lobby, so a player who
                        // has left can still be removed.
                        var entries = PersistedIdList.Whitelist.Find(name);
                        if (entries.Count == 0) { ChatUtil.Send($"Nobody matching \"{name}\" on the whitelist."); return; }
                        if (entries.Count > 1)
                        {
                            ChatUtil.Send(Ambiguous(entries.Select(kv => kv.Value)));
                            return;
                        }
                        PersistedIdList.Whitelist.Remove(entries[0].Key);
                        ChatUtil.Send($"Removed {entries[0].Value} from the whitelist.");
                        return;

                    // A bare /whitelist shows the list, as do "view" and "list".
                    case "":
                    case "view":
                    case "list":
                        if (PersistedIdList.Whitelist.Count == 0)
                            ChatUtil.Send("Whitelist empty. /whitelist add <player name> to trust someone.");
                        else
                        {
                            // Names sorted alphabetically.
                            string names = string.Join(", ", PersistedIdList.Whitelist.All.Values.OrderBy(n => n));
                            ChatUtil.SendChunked($"Whitelisted ({PersistedIdList.Whitelist.Count}): {names} — allowed: {ModConfig.WhitelistedCommands.Value}");
                        }
                        return;

                    default:
                        ChatUtil.Send("Usage: /whitelist add <name> | remove <name> | view");
                        return;
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GuardCommands.Whitelist] {e}"); }
        }

        // /ban <name> — kick AND record the Steam id, so they can't rejoin. Target resolves
        // lobby-first, then the join log, then id-only mode for a raw /ban <steam id>.
        // The id recorded for a lobby player is the verified one (TrueSteamId), so a
        // rejoiner can't pick a new name to slip past.
        internal static void Ban(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /ban <player name>  (or /ban <steam id> for someone not here)"); return; }

                // A pasted profile link is just an id — pull the number out.
                string query = name.Trim();
                // A profile link is accepted only when it carries 15 to 20 digits. Vanity links
                // don't match, so their text falls through to name lookup.
                var profile = System.Text.RegularExpressions.Regex.Match(query, @"profiles/(\d{15,20})");
                if (profile.Success) query = profile.Groups[1].Value;

                // Id-only ban: for someone you never saw join, with the id read from a
                // Steam profile.
                if (query.Length >= 15 && ulong.TryParse(query, out ulong badId))
                {
                    // Whitelisted ids are refused on every path below, so a trusted player can
                    // only be banned after being removed from the whitelist first.
                    if (PersistedIdList.Whitelist.Contains(badId))
                    {
                        ChatUtil.SendPrivate($"Steam id {badId} is whitelisted — not bannable. /whitelist remove first, then /ban.");
                        return;
                    }
                    // The stored label is "steam:<id>" because no username is known. /unban can
                    // match that label or the bare id.
                    PersistedIdList.Bans.Add(badId, $"steam:{badId}");
                    ChatUtil.SendPrivate($"Banned steam id {badId}.{ByLine()}");
                    return;
                }

                // Resolve the ban target. Lobby-first: someone in the lobby is always the
                // person you mean. Only when they're NOT here do we fall back to the join log,
                // which is what makes /ban <name-after-leaving> work.
                var matches = FindLobbyPlayers(name);
                if (matches.Count == 0)
                {
                    var logMatches = PlayerJoinLog.FindByName(name);   // (id, name, lastSeen)
                    // Exactly one join-log hit bans by id without a kick, because that player
                    // isn't in the lobby.
                    if (logMatches.Count == 1)
                    {
                        var hit = logMatches[0];
                        if (PersistedIdList.Whitelist.Contains(hit.id))
                        {
                            ChatUtil.SendPrivate($"{hit.name} is whitelisted — not bannable. /whitelist remove first, then /ban.");
                            return;
                        }
                        PersistedIdList.Bans.Add(hit.id, hit.name);
                        ChatUtil.SendPrivate($"Banned {hit.name} (steam id {hit.id}, last seen {hit.lastSeen}) " +
                                  "from the join log. They can't rejoin." + ByLine());
                        return;
                    }
                    if (logMatches.Count > 1)
                    {
                        // No more than six candidates are listed, so a vague fragment can't flood
                        // chat.
                        string opts = string.Join(", ", logMatches.Take(6).Select(s => $"{s.name} ({s.id})"));
                        ChatUtil.SendChunked("Several players in the join log match: " + opts
                            + ". Ban the one you mean with /ban <steam id>.");
                        return;
                    }
                    ChatUtil.Send($"No player matching \"{name}\" here or in the join log. For someone who never joined, use /ban <steam id> (the number, not a profile link).");
                    return;
                }
                if (matches.Count > 1)
                {
                    ChatUtil.Send(Ambiguous(matches.Select(p => p.playerUsername)));
                    return;
                }

                var target = matches[0];
                // Ban on the verified id, not playerSteamId — a modded client can forge the
                // latter to slip a ban and lock out the victim's real id.
                ulong steamId = TrueSteamId.Of(target);
                // A zero verified id means there is no persistent identity to record, so the ban
                // is refused instead of storing id 0.
                if (steamId == 0)
                {
                    ChatUtil.Send($"{target.playerUsername} has no Steam ID (LAN?) — can't ban persistently. /kick works.");
                    return;
                }
                // Only the id banned is checked: a claimed id can be forged to match a whitelisted one.
                if (PersistedIdList.Whitelist.Contains(steamId))
                {
                    ChatUtil.SendPrivate($"{target.playerUsername} is whitelisted — not bannable. /whitelist remove {target.playerUsername} first, then /ban.");
                    return;
                }
                PersistedIdList.Bans.Add(steamId, target.playerUsername);
                // If the claimed id differs from the verified one, ban the claimed id too, unless it is whitelisted.
                if (steamId != target.playerSteamId && target.playerSteamId != 0 && !PersistedIdList.Whitelist.Contains(target.playerSteamId))
                {
                    PersistedIdList.Bans.Add(target.playerSteamId, target.playerUsername + " (claimed id)");
                    Plugin.Logger.LogWarning($"[Ban] {target.playerUsername} claimed {target.playerSteamId} but Steam says {steamId}; banned both.");
                }

                // The name is captured before the kick, because the feedback lines below are built
                // after removal.
                string bannedName = target.playerUsername;
                // The ids are recorded before the kick. If the kick throws, the ban still stands.
                LobbyGuard.Kick(target.actualClientId);
                ChatUtil.SendPrivate($"Banned {bannedName} (steam id {steamId}) — kicked, " +
                          $"and they can't rejoin. /unban {bannedName} to lift.{ByLine()}");
                // The host's own feedback goes out as a private message, and the public
                // announcement is sent only when AnnounceBans is on.
                if (ModConfig.AnnounceBans.Value) ChatUtil.Send($"{bannedName} was banned by the host.", true);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GuardCommands.Ban] {e}"); }
        }

        // /unban <name|steam id> — remove from the ban list.
        internal static void Unban(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /unban <player name|steam id>"); return; }
                // Find runs on the stored ban entries, so the argument can be a name or an id, and
                // the player doesn't need to be present.
                var entries = PersistedIdList.Bans.Find(name);
                if (entries.Count == 0) { ChatUtil.Send($"Nobody matching \"{name}\" on the ban list."); return; }
                if (entries.Count > 1) { ChatUtil.Send(Ambiguous(entries.Select(kv => kv.Value))); return; }
                PersistedIdList.Bans.Remove(entries[0].Key);
                ChatUtil.Send($"Unbanned {entries[0].Value}.");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GuardCommands.Unban] {e}"); }
        }

        // /bans — the ban list by name.
        internal static void Bans()
        {
            try
            {
                if (PersistedIdList.Bans.Count == 0) { ChatUtil.Send("Ban list empty."); return; }
                // Sorting is by stored label. Entries labelled "steam:<id>" group together,
                // separate from named entries.
                string names = string.Join(", ", PersistedIdList.Bans.All.OrderBy(kv => kv.Value)
                    .Select(kv => $"{kv.Value} ({kv.Key})"));
                ChatUtil.SendChunked($"Banned ({PersistedIdList.Bans.Count}): {names}");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GuardCommands.Bans] {e}"); }
        }
    }
}
