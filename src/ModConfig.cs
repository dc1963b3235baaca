using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;

namespace SimpleSell
{
    internal static class ModConfig
    {
        internal static ConfigEntry<int> MaxQuantityPerCommand { get; private set; }
        internal static ConfigEntry<bool> ConfirmLargePurchases { get; private set; }
        internal static ConfigEntry<int> ConfirmThreshold { get; private set; }
        internal static ConfigEntry<bool> AllowMultiItemBuy { get; private set; }
        internal static ConfigEntry<bool> ShowOrderCode { get; private set; }
        internal static ConfigEntry<bool> BatchLargeOrders { get; private set; }
        internal static ConfigEntry<int> MaxBatchedOrderItems { get; private set; }
        internal static ConfigEntry<bool> CompanyDropshipFastLeave { get; private set; }
        internal static ConfigEntry<bool> FastBuy { get; private set; }
        internal static ConfigEntry<float> CompanyDropshipLeaveDelay { get; private set; }
        internal static ConfigEntry<float> NextBatchArrivalSeconds { get; private set; }
        internal static ConfigEntry<string> CommandPrefix { get; private set; }
        internal static ConfigEntry<int> HostChatLimit { get; private set; }
        internal static ConfigEntry<string> ExcludedItems { get; private set; }
        internal static ConfigEntry<UpdateDisplayMode> UpdateMode { get; private set; }
        internal static ConfigEntry<bool> AutoMergeOnOrbit { get; private set; }
        internal static ConfigEntry<bool> DefaultExclusionsSeeded { get; private set; }
        internal static ConfigEntry<bool> RetiredSeedsDropped { get; private set; }
        internal static ConfigEntry<string> EquipShipAnchor { get; private set; }
        internal static ConfigEntry<string> EquipCruiserAnchor { get; private set; }
        internal static ConfigEntry<string> EquipItemAnchors { get; private set; }
        internal static ConfigEntry<bool> GroupShotgunsByShells { get; private set; }
        internal static ConfigEntry<bool> StackLeastFullOnTop { get; private set; }
        internal static ConfigEntry<string> ScrapItemAnchors { get; private set; }
        internal static ConfigEntry<bool> AutoReturnBeamedItems { get; private set; }
        internal static ConfigEntry<float> DeskGuardRange { get; private set; }
        internal static ConfigEntry<bool> DeskSettingsMoved { get; private set; }
        internal static ConfigEntry<float> CruiserTransferRange { get; private set; }

        internal static ConfigEntry<bool> DayBriefing { get; private set; }
        internal static ConfigEntry<bool> DayBriefingBroadcast { get; private set; }
        internal static ConfigEntry<bool> ConfirmSellAll { get; private set; }
        internal static ConfigEntry<string> MergeExcludeKeywords { get; private set; }
        internal static ConfigEntry<string> EquipmentNonGearKeywords { get; private set; }
        internal static ConfigEntry<string> GearItems { get; private set; }
        internal static ConfigEntry<bool> GearSeeded { get; private set; }

        internal static ConfigEntry<bool> WeaponExclusionsMigrated { get; private set; }

        internal static ConfigEntry<GuardEnforcement> GuardMode { get; private set; }
        internal static ConfigEntry<string> WhitelistedPlayers { get; private set; }
        internal static ConfigEntry<string> BannedPlayers { get; private set; }
        internal static ConfigEntry<bool> RefuseForgedSteamId { get; private set; }
        internal static ConfigEntry<bool> FixCrewList { get; private set; }
        internal static ConfigEntry<bool> AllowLateJoin { get; private set; }
        internal static ConfigEntry<bool> HideLobbyModTag { get; private set; }
        internal static ConfigEntry<bool> FirewallEnabled { get; private set; }
        internal static ConfigEntry<bool> BanForgedRpc { get; private set; }
        internal static ConfigEntry<bool> FirewallLogAllowed { get; private set; }
        internal static ConfigEntry<float> TerminalRange { get; private set; }
        internal static ConfigEntry<float> LeverRange { get; private set; }
        internal static ConfigEntry<float> LeverPullWindowSeconds { get; private set; }
        internal static ConfigEntry<bool> BanLeverlessStart { get; private set; }
        internal static ConfigEntry<float> FurnitureBoundsMargin { get; private set; }
        internal static ConfigEntry<int> MaxItemsPerOrder { get; private set; }
        internal static ConfigEntry<int> MaxChatLength { get; private set; }

        internal static void Init(ConfigFile file)
        {
            MaxQuantityPerCommand = file.Bind("Buying", "MaxQuantityPerCommand", 12,
                "Most of one item a single /buy line can order (per item in a multi-buy too). Vanilla dropship cap is 12 total.");
            ConfirmLargePurchases = file.Bind("Buying", "ConfirmLargePurchases", true,
                "Ask for /buy confirm before an expensive order.");
            ConfirmThreshold = file.Bind("Buying", "ConfirmThreshold", 500,
                "An order costing at least this many credits asks for confirmation.");
            AllowMultiItemBuy = file.Bind("Buying", "AllowMultiItemBuy", true,
                "Allow one /buy line to order several items (e.g. /buy 2 stun 2 weed 4 belt). Off = legacy single-item syntax only (/buy <item> [qty]).");
            ShowOrderCode = file.Bind("Buying", "ShowOrderCode", true,
                "Show a reorder code (e.g. ORD-XXXX-XXXX) after a successful /buy. /buy <code> orders the same again in any lobby. Off only hides it in the receipt; codes and /buy save still work.");
            BatchLargeOrders = file.Bind("Buying", "BatchLargeOrders", true,
                "Orders over the vanilla 12-item dropship cap are sent in batches of up to 12; each next batch is ordered (and charged) once the previous dropship has been opened. Off = refuse orders over the cap (0.1.35 behaviour).");
            MaxBatchedOrderItems = file.Bind("Buying", "MaxBatchedOrderItems", 60,
                new ConfigDescription("Most items one batched /buy can order in total.", new AcceptableValueRange<int>(12, 255)));
            CompanyDropshipFastLeave = file.Bind("Buying", "CompanyDropshipFastLeave", true,
                "At the Company, the item dropship takes off right after its doors are opened and the items dropped, instead of idling for vanilla's 30 seconds. Host-side, synced to clients with the vanilla leave RPC. The cruiser drop is untouched.");
            CompanyDropshipLeaveDelay = file.Bind("Buying", "CompanyDropshipLeaveDelay", 2f,
                new ConfigDescription("Seconds after the doors open before the dropship leaves (fast leave).", new AcceptableValueRange<float>(0.5f, 30f)));
            FastBuy = file.Bind("Buying", "FastBuy", false,
                "OFF by default, and remembered. When on, ordinary paid item purchases made in orbit or at the Company are placed on the ship floor instead of waiting for the delivery dropship. The game still charges, once. Vehicles still use the dropship. Other moons are unchanged. Host only: /ss fastbuy on|off or /fastbuy on|off.");
            NextBatchArrivalSeconds = file.Bind("Buying", "NextBatchArrivalSeconds", 15f,
                new ConfigDescription("With fast leave, roughly how many seconds after take-off the next batch lands (vanilla wait is 40s per order).", new AcceptableValueRange<float>(8f, 40f)));
            CommandPrefix = file.Bind("General", "CommandPrefix", "/",
                "Prefix for chat commands (e.g. /sell). (SimpleLobby has its own, copied from this one.)");
            HostChatLimit = file.Bind("General", "HostChatLimit", 200,
                "Most characters the host can type and send in one chat message (the game's own limit is 50). Longer text is cut to this length. Other players keep the game's limit.");
            DayBriefing = file.Bind("General", "DayBriefing", false,
                "Post a summary when the ship lands: interior type, scrap count + value, hives. Off every launch (session toggle). Turn on in-game: /briefing live | private.");
            DayBriefingBroadcast = file.Bind("General", "DayBriefingBroadcast", false,
                "If true the day briefing goes to the whole crew; if false (default), host-only. In-game: /briefing live | private.");
            ConfirmSellAll = file.Bind("Selling", "ConfirmSellAll", false,
                "If true, /sell all shows the count/value and requires /sell confirm within 15s. Default off: /sell all fires immediately.");
            MergeExcludeKeywords = file.Bind("Merge", "ExcludeKeywords", "",
                "Comma-separated name keywords /merge never touches (normalized: lowercase, no spaces — e.g. 'goldbar, pickle'). Empty by default.");
            EquipmentNonGearKeywords = file.Bind("Equipment", "NonGearKeywords", "clipboard, sticky note",
                "Comma-separated name keywords treated as NOT equipment (excluded from /gear and /organize equipment). Defaults cover the ship's clipboard and sticky note.");
            GearItems = file.Bind("Gear", "Items", "",
                "Comma-separated item names declared as gear (may include scrap). Gear-listed items show in /gear, organize as equipment, and are excluded from selling, /merge, and /organize scrap. Managed in-game via /gear add|remove.");
            GearSeeded = file.Bind("Gear", "Seeded", false,
                "Internal flag — do not edit. (One-time seeding of the four weapons into the gear list.)");
            // Stored weapon sell-exclusions are retired. One-time removal, then the gear list is the source of truth.
            WeaponExclusionsMigrated = file.Bind("Gear", "WeaponExclusionsMigrated", false,
                "Internal flag — do not edit. (One-time removal of the Round 25 weapon sell-exclusions; the gear list is their single source of truth now.)");
            CruiserTransferRange = file.Bind("General", "CruiserTransferRange", 30f,
                "Max distance (meters) between cruiser and ship for moving items between them (/e o cross-moves, /merge cruiser sweep). Beyond this the cruiser counts as 'away' and items stay put — no beaming across the map. Magnetted always counts as docked.");
            ExcludedItems = file.Bind("Selling", "ExcludedItems", "",
                "Comma-separated item names permanently excluded from selling. Managed in-game via /sell exclude, /sell include, /sell exclusions.");
            UpdateMode = file.Bind("ScrapUpdate", "DisplayMode", UpdateDisplayMode.Combined,
                "What the hourly scrap update line shows. Ship = ship only, Cruiser = cruiser only, Combined = one total, Breakdown = ship + cruiser + total. Changeable in-game: /s u ship | cruiser | both | split");
            AutoMergeOnOrbit = file.Bind("Merge", "AutoMergeOnOrbit", false,
                "OFF by default (Round 65). When on, cruiser scrap is moved to piles by the ship door every time the ship reaches orbit, the same as typing /merge. Toggle in-game: /merge auto. Placement is network-synced (Round 26) — all players see items move.");
            RetiredSeedsDropped = file.Bind("Selling", "RetiredSeedsDropped", false,
                "Internal: one-time removal of protections SimpleSell no longer seeds (the Homemade flashbang). /sell exclude puts anything back for good.");
            DefaultExclusionsSeeded = file.Bind("Selling", "DefaultExclusionsSeeded", false,
                "Internal flag — do not edit.");
            EquipShipAnchor = file.Bind("Equipment", "ShipAnchor", "",
                "Ship gear-stack spot as x,y,z in ship-local space. Set in-game: put any item down on the ship where gear without its own spot should go, then /equipment set ship.");
            EquipCruiserAnchor = file.Bind("Equipment", "CruiserAnchor", "",
                "Cruiser gear-stack spot as x,y,z in the cruiser's item space. Set in-game: put any item down in the cruiser, then /equipment set cruiser.");
            EquipItemAnchors = file.Bind("Equipment", "ItemAnchors", "",
                "Per-item gear spots as 'Item Name|ship|x,y,z|pile;...' ('|exact' = keep that height). Managed in-game: put the item where you want it, then /e set <item> [pile|stack] (or /organize set); /e remove <item>, /e anchors. A shotgun can also have one spot per shells loaded: 'Shotgun@2', 'Shotgun@1', 'Shotgun@0' (/organize set shotgun@2); a gun without its own @ spot uses the plain 'Shotgun' spot.");
            StackLeastFullOnTop = file.Bind("Organize", "StackLeastFullOnTop", true,
                "Stack-mode spots (/organize set <item> stack): the item with the LEAST left goes on top, so it's the one you grab first, and the fullest is at the bottom. 'Left' = battery charge (flashlights, walkie-talkies, jetpack, boombox, zap gun, radar booster...; dead battery = 0), shotgun shells loaded, spray paint / weed killer tank, TZP fuel. Items without any of these keep their order, under the ones that have them. Host's values. false = unsorted, as before 0.1.33. Pile mode is not affected.");
            GroupShotgunsByShells = file.Bind("Equipment", "GroupShotgunsByShells", true,
                "When shotguns with different shells loaded share one spot (the plain Shotgun spot, the Two-handed spot or the default gear spot), /organize lays them out as separate groups: 2 shells at the spot, then 1, then 0 beside it. false = one pile, as before 0.1.32. Applies to gear and scrap spots alike.");
            ScrapItemAnchors = file.Bind("Scrap", "ItemAnchors", "",
                "Per-item SCRAP spots, same format as Equipment ItemAnchors (Shotgun@N spots included). Managed in-game via put the item where you want it, then /scrap set <item> [pile|stack] (or /organize set); /scrap remove <item>, /scrap anchors. Anchored scrap types are skipped by /merge and moved by /scrap organize.");
            AutoReturnBeamedItems = file.Bind("Selling", "AutoReturnBeamedItems", true,
                "Put items back on the ship automatically when a modded client beams them to the sell desk and the guard refuses the sale, so they aren't stranded on the counter.");
            DeskGuardRange = file.Bind("Selling", "DeskGuardRange", 12f,
                "Max distance (meters) an item may be from the sell desk when a client places it on the counter. Vanilla physical placement is always within a few meters; modded clients beaming items from the ship get blocked. (With SimpleLobby's item firewall on, SimpleLobby checks desk deposits instead, with its own [Lobby] DeskGuardRange.)");
            DeskSettingsMoved = file.Bind("Selling", "DeskSettingsMoved", false,
                "Internal flag — do not edit. (SimpleSell 0.1.40 one-time copy of DeskGuardRange and AutoReturnBeamedItems from the old [Lobby] section.)");

            GuardMode = file.Bind("Lobby", "GuardMode", GuardEnforcement.Warn,
                "What happens to a non-whitelisted player flagged for modded network traffic. Warn = alert only (the host removes them); Kick = auto-remove. The desk beam-block is independent of this.");
            WhitelistedPlayers = file.Bind("Lobby", "WhitelistedPlayers", "",
                "Trusted players as 'steamId|name;...'. Never auto-banned. Edit this file while the game is not running.");
            BannedPlayers = file.Bind("Lobby", "BannedPlayers", "",
                "Banned players as 'steamId|name;...'. Refused when they try to join and kicked if they get in. Senders of forged RPCs are added automatically; a hand edit while the game runs is overwritten by the next one.");
            RefuseForgedSteamId = file.Bind("Lobby", "RefuseForgedSteamId", true,
                "Refuse a join whose client reports a different Steam ID than Steam verified for the connection.");
            FixCrewList = file.Bind("Lobby", "FixCrewList", true,
                "Keep the pause menu's crew list identical to the real roster: after each join, leave or disconnect, stale names are removed and missing ones restored.");
            AllowLateJoin = file.Bind("Lobby", "AllowLateJoin", false,
                "Let players join after the game has started, while the ship is in orbit. The Steam lobby is kept open for it; a join while landed is refused with the reason.");
            HideLobbyModTag = file.Bind("Lobby", "HideLobbyModTag", false,
                "Strip the mod tag from the Steam lobby when it is created, so the lobby presents as vanilla.");
            FirewallEnabled = file.Bind("Firewall", "FirewallEnabled", true,
                "Check the server RPCs remote clients send (lever, start/end game, unlockables, storage, route, store purchases, credits, ship objects, chat, debug RPCs, desk deposits) and refuse the ones they could not legitimately send.");
            BanForgedRpc = file.Bind("Firewall", "BanForgedRpc", true,
                "Auto-ban (by Steam id) and kick a client that sends a forged RPC, e.g. chat posted as another player. Off = such clients are only flagged as modded (GuardMode applies). Whitelisted players are never banned.");
            FirewallLogAllowed = file.Bind("Firewall", "FirewallLogAllowed", false,
                "Also log the checked RPCs that were allowed (debugging).");
            TerminalRange = file.Bind("Firewall", "TerminalRange", 8f,
                "Max distance (meters) from the terminal for a client's purchase, route change or storage RPC.");
            LeverRange = file.Bind("Firewall", "LeverRange", 8f,
                "Max distance (meters) from the start lever for a client's start or end of the round.");
            LeverPullWindowSeconds = file.Bind("Firewall", "LeverPullWindowSeconds", 10f,
                "Seconds after a lever pull within which a client's start of the round is accepted.");
            BanLeverlessStart = file.Bind("Firewall", "BanLeverlessStart", false,
                "Treat a client's start of the round when nobody pulled the lever as forged (auto-ban). Off = refused only.");
            FurnitureBoundsMargin = file.Bind("Firewall", "FurnitureBoundsMargin", 2f,
                "Meters the ship room is grown by on each side when checking where a client moves furniture.");
            MaxItemsPerOrder = file.Bind("Firewall", "MaxItemsPerOrder", 12,
                "Most items one client store order may hold (vanilla dropship cap is 12).");
            MaxChatLength = file.Bind("Firewall", "MaxChatLength", 50,
                "Longest chat line a client may send (the game's own limit is 50).");

            // One-time copy of the desk settings from the old [Lobby] section, done with plain text reads.
            if (!DeskSettingsMoved.Value)
            {
                try
                {
                    var fileValues = ReadCfg(file.ConfigFilePath);
                    if (fileValues.TryGetValue(("Lobby", "DeskGuardRange"), out var deskRange)) DeskGuardRange.SetSerializedValue(deskRange);
                    if (fileValues.TryGetValue(("Lobby", "AutoReturnBeamedItems"), out var autoReturn)) AutoReturnBeamedItems.SetSerializedValue(autoReturn);
                }
                catch (Exception ex) { Plugin.Logger.LogError($"[Config] couldn't copy the old [Lobby] desk settings: {ex.Message}"); }
                DeskSettingsMoved.Value = true;
            }
        }

        private static Dictionary<(string section, string key), string> ReadCfg(string path)
        {
            var values = new Dictionary<(string, string), string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
