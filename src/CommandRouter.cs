/*
 * Parses chat commands into space-separated words and dispatches them to feature handlers. Route
 * lowercases the first word and maps aliases through CanonicalVerb, then applies two gates before
 * the main switch: lobby verbs return false when LobbyBridge.Loaded, else they get a notice; while
 * TournamentGate is active, recognised verbs other than help and bank sales are refused. A false
 * return means the message is not claimed here. That happens for unknown verbs, for /buy and
 * /credits when SimpleBuyLoaded, and for /ss forms FastBuyLogic cannot parse. IsHost reads
 * ChatUtil.Invoker, so help output depends on whether a relayed client command is in scope.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using SimpleSell.Commands;
using SimpleSell.Core;
using SimpleSell.Features;

namespace SimpleSell
{
    /// <summary>All routed /commands.</summary>
    internal static class CommandRouter
    {
        // True when running as host and the sender is the local player (negative ids count as local chat).
        internal static bool IsSenderTheHost(int playerId)
        {
            // Any exception while reading the network or player state counts as "not the host", so
            // a failure denies rather than grants.
            try
            {
                // Being the sender is not enough: on a client or with no network manager this
                // returns false whatever the id.
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return false;
                // A negative id is treated as the host's own chat and logged as a warning, so the
                // local-chat path still passes the check.
                if (playerId < 0)
                {
                    Plugin.Logger.LogWarning("[CommandRouter] playerId=" + playerId + " on host — allowing (local chat path).");
                    return true;
                }
                // With no local player controller the sender cannot be matched, so the result is
                // false.
                PlayerControllerB me = GameNetworkManager.Instance?.localPlayerController;
                if (me == null) return false;
                // Either id may match; for example, playerId 0 with the local player's
                // playerClientId 0 returns true even if actualClientId differs. Both ids are cast
                // to int before the comparison.
                return playerId == (int)me.playerClientId || playerId == (int)me.actualClientId;
            }
            catch (Exception e) { Plugin.Logger.LogError("[CommandRouter.IsSenderTheHost] " + e); return false; }
        }

        // Verb → canonical name (null = not a SimpleSell verb).
        internal static string CanonicalVerb(string cmd)
        {
            // Matching is exact and case-sensitive, so callers pass an already-lowercased word, as
            // Route does. Words absent here, such as "ss", give null and so skip the lobby and
            // tournament gates in Route.
            switch (cmd)
            {
                case "sell": case "s": return "sell";
                case "stock": case "st": return "stock";
                case "merge": case "m": return "merge";
                case "gear": case "g": return "gear";
                case "equipment": case "e": return "equipment";
                case "organize": case "o": return "organize";
                case "time": case "t": return "time";
                // Both the short and long forms map to "overtime", matching the "ot"/"overtime"
                // case in Route.
                case "ot": case "overtime": return "overtime";
                case "briefing": case "b": return "briefing";
                case "lobby": case "l": return "lobby";
                case "scrap": return "scrap";
                case "players": return "players";
                case "kick": return "kick";
                case "guard": return "guard";
                case "whitelist": return "whitelist";
                case "ban": return "ban";
                case "unban": return "unban";
                case "bans": return "bans";
                case "return": return "return";
                case "buy": return "buy";
                case "fastbuy": return "fastbuy";
                case "credits": case "cr": return "credits";
                case "help": return "help";
                default: return null;
            }
        }

        // Lobby/access verbs retired to SimpleLobby as of SimpleSell 0.1.40.
        internal static bool IsLobbyVerb(string canonical)
        {
            // Takes the canonical name, so aliases such as "l" for lobby are caught once
            // CanonicalVerb has mapped them.
            switch (canonical)
            {
                case "lobby": case "guard": case "unban": case "players": case "kick":
                case "bans": case "whitelist": case "ban": return true;
                default: return false;
            }
        }

        // Optional mods read from the BepInEx chainloader (no hard dependency on SimpleHQ or SimpleBuy assemblies).
        internal static bool SimpleHQLoaded => Chainloader.PluginInfos.ContainsKey("local.simplehq");
        /// <summary>
        /// Both properties query the chainloader's plugin table by id on every access rather than
        /// caching the result.
        /// </summary>
        internal static bool SimpleBuyLoaded => Chainloader.PluginInfos.ContainsKey("local.simplebuy");

        // "/sell bank ..." is the SimpleHQ feature, not ours (by word boundary — "/s bankart" is our scrap).
        internal static bool IsBankSale(string[] parts)
            => parts.Length >= 2 && (parts[0].Equals("sell", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("s", StringComparison.OrdinalIgnoreCase)) && parts[1].Equals("bank", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// With no network manager (offline or in menus) this counts as host, so full help and
        /// organize help are shown. A client's relayed command (an invoker set) does not.
        /// </summary>
        private static bool IsHost() => ChatUtil.Invoker == null && (NetworkManager.Singleton == null || NetworkManager.Singleton.IsHost);
        // Returns true when the message was a command handled here.
        internal static bool Route(string raw)
        {
            // Everything below sits inside one catch, so any exception from a handler logs, sends
            // a failure notice and returns true.
            try
            {
                // An empty or blank message is never a command; this guard also makes parts[0]
                // safe below.
                if (string.IsNullOrWhiteSpace(raw)) return false;
                // Empty entries are dropped, so repeated spaces do not produce empty words; for
                // example, "sell  10" gives ["sell", "10"].
                string[] parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string cmd = parts[0].ToLowerInvariant();

                // canonical is null for words that are not SimpleSell verbs, and later checks test
                // it before relying on it.
                string canonical = CanonicalVerb(cmd);
                if (canonical != null && IsLobbyVerb(canonical))
                {
                    // SimpleLobby handles it when loaded.
                    if (LobbyBridge.Loaded) return false;
                    // The lobby verb is answered here, so it counts as handled even though nothing
                    // was run.
                    ChatUtil.Send("/" + canonical + " moved to the SimpleLobby plugin (SimpleSell 0.1.40). Install SimpleLobby to use it.");
                    return true;
                }

                // Help stays available and bank sales pass through, since the bank-sale path below
                // only hints or does nothing. Unknown words (canonical null), including "ss", pass
                // this gate, which is why /ss repeats the check itself.
                if (TournamentGate.Active && cmd != "help" && canonical != null && !IsBankSale(parts))
                {
                    ChatUtil.Send("Tournament mode: mod commands are off until the run ends.");
                    return true;
                }

                switch (cmd)
                {
                    // ----- Selling (everyone) -----
                    case "sell": case "s":
                        // Checked before the bank test, so "/sell u" changes the scrap update mode
                        // instead of selling. The mode word is optional and an empty one falls to
                        // the usage text.
                        if (parts.Length >= 2 && parts[1].Equals("u", StringComparison.OrdinalIgnoreCase))
                        { HandleScrapUpdate(parts.Length >= 3 ? parts[2] : ""); return true; }
                        // A bank sale is claimed as handled whether or not SimpleHQLoaded, so
                        // SellCommands never sees "/sell bank".
                        if (IsBankSale(parts))
                        {
                            // Handled by SimpleHQ; only hint when it is missing.
                            if (!SimpleHQLoaded) ChatUtil.Send("Selling from the bank needs the SimpleHQ mod.");
                            return true;
                        }
                        // The sell handler decides whether the message counts as handled.
                        return SellCommands.Handle(parts);

                    case "stock": case "st":
                        UtilityCommands.Stock(); return true;

                    case "merge": case "m":
                        // The whole remainder after the verb is treated as one spec; "auto" in any
                        // case toggles the setting, and a blank remainder passes null to Merge.
                        string mergeSpec = ItemNameResolver.JoinName(parts, 1);
                        if (mergeSpec.Equals("auto", StringComparison.OrdinalIgnoreCase))
                        {
                            // Flips the stored value, then reports the new state read back from
                            // it.
                            ModConfig.AutoMergeOnOrbit.Value = !ModConfig.AutoMergeOnOrbit.Value;
                            ChatUtil.Send(ModConfig.AutoMergeOnOrbit.Value
                                ? "Auto-merge ON — cruiser scrap sweeps to the ship when you reach orbit."
                                : "Auto-merge OFF.");
                        }
                        else UtilityCommands.Merge(string.IsNullOrWhiteSpace(mergeSpec) ? null : mergeSpec, false);
                        return true;

                    case "gear": case "g":
                        // The subword is lowercased, so "/gear ADD" works. Any other or missing
                        // subword runs plain Gear, and an item name starts at the third word.
                        string gearSub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        if (gearSub == "add") UtilityCommands.GearAdd(ItemNameResolver.JoinName(parts, 2));
                        else if (gearSub == "remove") UtilityCommands.GearRemove(ItemNameResolver.JoinName(parts, 2));
                        else if (gearSub == "list") UtilityCommands.GearListShow();
                        else UtilityCommands.Gear();
                        // Every gear form returns true, even an unrecognised subword.
                        return true;

                    case "equipment": case "e":
                        // The equipment handler decides whether the message counts as handled.
                        return EquipmentCommands.Handle(parts);

                    // ----- Organizer -----
                    case "organize": case "o":
                    {
                        // sub selects the action; rest is the lowercased remainder after it, used
                        // as the target for scrap and equipment organizing.
                        string sub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        // The unset case at the next lines rebuilds its name without lowercasing
                        // rather than reusing rest.
                        string rest = ItemNameResolver.JoinName(parts, 2).ToLowerInvariant();
                        switch (sub)
                        {
                            // A bare /organize runs equipment first and then scrap, each with an
                            // empty target.
                            case "": OrganizeService.OrganizeEquipment("", false); OrganizeService.OrganizeScrap("", true); return true;
                            case "scrap": OrganizeService.OrganizeScrap(rest, false); return true;
                            case "equipment": case "gear": case "e": OrganizeService.OrganizeEquipment(rest, false); return true;
                            // "set" and the "shelf" form both pass the full word array, leaving
                            // SetAnchorAuto to read the item name from it.
                            case "set": OrganizeService.SetAnchorAuto(parts); return true;
                            case "unset": case "clear": case "remove": case "delete": case "rm": OrganizeService.UnsetAuto(ItemNameResolver.JoinName(parts, 2)); return true;
                            case "help": case "?": OrganizeService.SendHelp(); return true;
                            case "shelf": OrganizeService.SetAnchorAuto(parts); return true;   // legacy /organize shelf <item>
                            // Lists equipment anchors first, then scrap, both with "/organize set"
                            // as the hint.
                            case "spots": case "list": case "anchors":
                                OrganizeService.ListAnchors(AnchorStore.Equipment, true, "/organize set");
                                OrganizeService.ListAnchors(AnchorStore.Scrap, false, "/organize set");
                                return true;
                            // An unmatched subword is taken as the start of an item name; for
                            // example, "/o lamp" organizes "lamp" as equipment and scrap.
                            default: OrganizeService.OrganizeOne(ItemNameResolver.JoinName(parts, 1)); return true; // /organize <item> -> both
                        }
                    }

                    case "ot": case "overtime":
                        // Only the second word is passed, or an empty string when absent.
                        UtilityCommands.Overtime(parts.Length >= 2 ? parts[1] : ""); return true;

                    case "time": case "t":
                        // "update" or "u" in any case switches to the announcement settings; any
                        // other second word just prints the current game time.
                        if (parts.Length >= 2 && (parts[1].Equals("update", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("u", StringComparison.OrdinalIgnoreCase)))
                        { TimeAnnounceFeature.Handle(parts.Length >= 3 ? parts[2].ToLowerInvariant() : ""); return true; }
                        ChatUtil.Send("Time: " + TimeUtil.FormatGameTime());
                        return true;

                    case "briefing": case "b":
                        // A missing setting is passed as an empty string and left to the toggle
                        // handler.
                        DayBriefingFeature.HandleToggle(parts.Length >= 2 ? parts[1].ToLowerInvariant() : "");
                        return true;

                    // ----- Scrap info -----
                    case "scrap":
                    {
                        // Lowercased so subwords match in any case; a missing one falls to the
                        // usage text.
                        string scrapSub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        switch (scrapSub)
                        {
                            case "update": HandleScrapUpdate(parts.Length >= 3 ? parts[2] : ""); return true;
                            // Unlike "/organize set", this always stores a scrap anchor and passes
                            // its own usage and command strings.
                            case "set": OrganizeService.SetAnchor(parts, AnchorStore.Scrap, false, "Usage: put the item where you want it, then /scrap set <item name> [pile|stack]", "/scrap set"); return true;
                            case "organize": case "o":
                                ChatUtil.Send("Moved in Round 31: use /organize scrap [ship|cruiser|<item>] (or /o scrap).");
                                return true;
                            // The item name is every word from the third onward.
                            case "remove": case "delete": case "unset": case "clear": case "rm": OrganizeService.Unset(ItemNameResolver.JoinName(parts, 2), AnchorStore.Scrap); return true;
                            case "spots": case "anchors": case "list": OrganizeService.ListAnchors(AnchorStore.Scrap, false, "/scrap set"); return true;
                            default: ChatUtil.Send("Usage: /scrap update <mode> | set <item> [pile|stack] | remove <item> (or delete) | anchors — organizing: /organize scrap"); return true;
                        }
                    }

                    // ----- Help / misc -----
                    case "help":
                    {
                        // Only the second word picks the topic; further words are ignored.
                        string topic = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        if (topic == "") { ChatUtil.Send("SimpleSell — /help sell"); return true; }
                        // Organize help goes only to the host; for a client the topic fails the
                        // sell test below and returns false.
                        if ((topic == "organize" || topic == "o") && IsHost()) { OrganizeService.SendHelp(); return true; }
                        // Unrecognised topics return false so another plugin can answer them, for
                        // example "/help lobby".
                        if (topic != "sell" && topic != "simplesell") return false;
                        if (!IsHost())
                        {
                            string altPrefix = LobbyBridge.AltCommandPrefix();
                            // Builds a slash list from the comma list; for example, "sell, stock,"
                            // becomes "/sell, /stock", since the empty last entry becomes "/" and
                            // is dropped by the length test.
                            string slashes = string.Join(", ", LobbyBridge.WhitelistedCommands().Split(',').Select(x => "/" + x.Trim()).Where(x => x.Length > 1));
                            // The alternate prefix is appended only when LobbyBridge returns a
                            // non-empty one.
                            ChatUtil.Send("SimpleSell, for you: " + (slashes.Length == 0 ? "nothing yet" : slashes) + (string.IsNullOrEmpty(altPrefix) ? "" : " (or " + altPrefix + " if / doesn't work)"));
                            return true;
                        }
                        ChatUtil.Send("Selling: /sell <amount|quota|all|item [n|all]> · /sell exclude|include|exclusions");
                        ChatUtil.Send("Cruiser: /merge [item|auto] · Spots: /organize [scrap|equipment] [ship|cruiser|item], /organize set|remove|delete <item>, anchors");
                        ChatUtil.Send("Shotguns by shells: /organize shotgun@0|1|2 · /organize set shotgun@2 (plain 'shotgun' = every gun)");
                        ChatUtil.Send("Spots & shelves: put the item where you want it, then /organize set <item> · remove: /organize remove|delete <item> · more: /help organize");
                        ChatUtil.Send("Info: /stock · /gear [add|remove <item>] · /time [update l|p|o] · /briefing l|p|o · /s u l|p|o|ship|cruiser|both|split");
                        // The lobby line changes with LobbyBridge.Loaded.
                        ChatUtil.Send(LobbyBridge.Loaded
                            ? "Lobby, whitelist, bans, guard: SimpleLobby — /help lobby"
                            : "Lobby, whitelist, bans, guard: moved to the SimpleLobby plugin (not installed)");
                        ChatUtil.Send("Buy (Company): /buy <item> [qty] · /buy 2 stun 2 weed 4 belt (over 12 → batches; /buy cancel) · /buy list · /credits · reorder: /buy ORD-code · favourites: /buy save|delete <name>, /buy <name> · more: /buy help");
                        ChatUtil.Send("FastBuy (saved, default off, host only): /ss fastbuy on|off or /fastbuy on|off — in orbit or at the Company, paid items appear on the ship floor instead of the dropship. Cruiser unchanged.");
                        return true;
                    }

                    case "return":
                        // The second word is optional and null is passed when it is missing.
                        DeskReturnCommands.Return(parts.Length >= 2 ? parts[1] : null);
                        return true;

                    case "buy":
                        if (SimpleBuyLoaded) return false; // SimpleBuy owns /buy now — don't swallow or double-handle it
                        BuyCommands.Buy(parts);
                        return true;

                    case "fastbuy":
                        FastBuyCommands.Handle(parts);
                        return true;

                    // /ss <mod> [switch] — shared namespace command; anything we don't parse is left to other plugins.
                    case "ss":
                    {
                        // The parsed result is discarded; parsing only decides whether this plugin
                        // claims the /ss message.
                        if (!FastBuyLogic.TryParseCommand(parts, out _)) return false;
                        // Needed here because "ss" has no canonical verb, so the tournament gate
                        // above never applies to it.
                        if (TournamentGate.Active)
                        {
                            ChatUtil.Send("Tournament mode: mod commands are off until the run ends.");
                            return true;
                        }
                        FastBuyCommands.Handle(parts);
                        return true;
                    }

                    case "cr": case "credits":
                        // Returning false here leaves the message unclaimed, as for /buy.
                        if (SimpleBuyLoaded) return false; // SimpleBuy owns credits now
                        BuyCommands.Credits();
                        return true;

                    default:
                        // Unknown verbs are not claimed, so the message is treated as not handled
                        // here.
                        return false;
                }
            }
            catch (Exception e) { Plugin.Logger.LogError("[CommandRouter.Route] " + e); ChatUtil.Send("Command failed — see BepInEx log."); return true; }
        }

        /// <summary>
        /// Shared by "/s u" and "/scrap update"; the token is lowercased, and an empty or unknown
        /// token sends the usage line and changes nothing.
        /// </summary>
        private static void HandleScrapUpdate(string modeToken)
        {
            switch (modeToken.ToLowerInvariant())
            {
                // Live and private both enable updates, with the bool choosing which; display-mode
                // tokens below do not change enabled state here.
                case "live": case "l": ScrapUpdateFeature.Enable(true); break;
                case "private": case "p": ScrapUpdateFeature.Enable(false); break;
                case "off": case "o": ScrapUpdateFeature.Disable(); break;
                case "ship": ScrapUpdateFeature.SetDisplayMode(UpdateDisplayMode.Ship); break;
                case "cruiser": ScrapUpdateFeature.SetDisplayMode(UpdateDisplayMode.Cruiser); break;
                case "both": ScrapUpdateFeature.SetDisplayMode(UpdateDisplayMode.Combined); break;
                case "split": ScrapUpdateFeature.SetDisplayMode(UpdateDisplayMode.Breakdown); break;
                default: ChatUtil.Send("Usage: /s u l (live) | p (private) | o (off) | ship | cruiser | both | split"); break;
            }
        }
    }
}
