// The start: does the loader's part (config folder, plugin table, the plugin created as a
// component so Awake runs) and the game's part (a small lobby, ship, store and HUD), then takes
// host chat lines and event words. Tests build the same scene through this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports;
using UnityEngine;

namespace Host
{
    public class GameHost
    {
        public NetworkManager Net;
        public StartOfRound Round;
        public HUDManager Hud;
        public Terminal Terminal;
        public TimeOfDay Clock;
        public PlayerControllerB HostPlayer;
        public SimpleSell.Plugin Plugin;
        public readonly List<Item> Items = new List<Item>();
        private GameObject _loader;

        /// <summary>The loader's part: a config folder, the plugin table entry, the plugin component.</summary>
        public static GameHost Start(string configDir)
        {
            Paths.ConfigPath = configDir;
            Directory.CreateDirectory(configDir);

            var host = new GameHost();
            var loader = host._loader = new GameObject("BepInEx_Manager");
            host.Plugin = loader.AddComponent<SimpleSell.Plugin>();
            Chainloader.PluginInfos["local.simplesell"] = new BepInEx.PluginInfo
            {
                Metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(SimpleSell.Plugin), typeof(BepInPlugin)),
                Instance = host.Plugin,
            };
            host.BuildScene();
            return host;
        }

        private void BuildScene()
        {
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Net.NetworkConfig.NetworkTransport = Net.gameObject.AddComponent<SteamTransport>();
            Net.StartHost();

            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Net.OnClientDisconnectCallback += gnm.Singleton_OnClientDisconnectCallback;
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Clock = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            var rm = new GameObject("RoundManager").AddComponent<RoundManager>();
            rm.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<DunGen.RuntimeDungeon>();
            rm.dungeonFlowTypes = new[] { "Level1Flow", "Level2Flow", "Level3Flow" }.Select(n =>
            {
                var flow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
                flow.name = n;
                return new IndoorMapType { dungeonFlow = flow };
            }).ToArray();

            // The ship: its floor is the elevator transform, the top of a solid 20 × 1 × 10 box; the room is a 20 × 6 × 10 box.
            var ship = new GameObject("HangarShip");
            ship.AddComponent<NetworkObject>().Spawn();
            Round.elevatorTransform = ship.transform;
            var floor = new GameObject("ShipFloor").AddComponent<BoxCollider>();
            floor.transform.SetParent(ship.transform, false);
            floor.center = new Vector3(0, -0.5f, 0);
            floor.size = new Vector3(20, 1, 10);
            var room = new GameObject("ShipInnerRoomBounds");
            room.transform.SetParent(ship.transform, false);
            Round.shipInnerRoomBounds = room.AddComponent<BoxCollider>();
            Round.shipInnerRoomBounds.isTrigger = true;
            Round.shipInnerRoomBounds.size = new Vector3(20, 6, 10);
            var door = new GameObject("ShipDoorNode");
            door.transform.SetParent(ship.transform, false);
            door.transform.localPosition = new Vector3(-9, 0, 0);
            Round.shipDoorNode = door.transform;
            var spawn = new GameObject("PlayerSpawn");
            spawn.transform.SetParent(ship.transform, false);
            Round.playerSpawnPositions = new[] { spawn.transform };
            Round.shipDoorsAnimator = ship.AddComponent<Animator>();
            Round.shipDoorsAnimator.SetBool("Closed", true);

            HostPlayer = AddPlayer("Host", 0);
            HostPlayer.isHostPlayerObject = true;
            HostPlayer.playerSteamId = 76561190000000000;
            gnm.localPlayerController = HostPlayer;

            Hud = new GameObject("HUD").AddComponent<HUDManager>();
            Hud.gameObject.AddComponent<NetworkObject>().Spawn();
            Hud.chatTextField = new GameObject("ChatTextField").AddComponent<TMP_InputField>();
            Hud.moneyRewardsListText = new GameObject("MoneyRewardsList").AddComponent<TextMeshProUGUI>();
            Hud.moneyRewardsTotalText = new GameObject("MoneyRewardsTotal").AddComponent<TextMeshProUGUI>();

            // The start lever by the ship door and the pause menu's crew list (four slots).
            var lever = new GameObject("StartGameLever");
            lever.transform.SetParent(ship.transform, false);
            lever.transform.localPosition = new Vector3(-4, 0, 2);
            lever.AddComponent<NetworkObject>().Spawn();
            lever.AddComponent<StartMatchLever>();
            var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
            menu.playerListSlots = Enumerable.Range(0, 4).Select(i => new PlayerListSlot { slotContainer = new GameObject("Slot" + i) }).ToArray();
            foreach (var slot in menu.playerListSlots) slot.slotContainer.SetActive(false);
            menu.AddUserToPlayerList(HostPlayer.playerSteamId, HostPlayer.playerUsername, 0);
            gnm.SteamMatchmaking_OnLobbyCreated(Steamworks.Result.OK, new Steamworks.Data.Lobby(1, HostPlayer.playerSteamId));

            BuildStore();
            SpawnScrap("Gold bar", 120, new Vector3(2, 0, 1));
            SpawnScrap("Airhorn", 52, new Vector3(3, 0, -1));
            SpawnScrap("Large axle", 36, new Vector3(4, 0, 2));

            // The moons (levelID = index, the Company last), each with its weather and the price of the route there.
            var moons = new (string name, LevelWeatherType weather, int route)[]
                { ("Experimentation", LevelWeatherType.Rainy, 0), ("Rend", LevelWeatherType.Foggy, 450), ("Titan", LevelWeatherType.Stormy, 650), ("Gordion", LevelWeatherType.None, 0) };
            Round.levels = moons.Select((m, i) => new SelectableLevel { levelID = i, PlanetName = m.name, currentWeather = m.weather, planetHasTime = i < 3 }).ToArray();
            for (int i = 0; i < moons.Length; i++)
            {
                var route = ScriptableObject.CreateInstance<TerminalNode>();
                route.buyRerouteToMoon = i;
                route.itemCost = moons[i].route;
            }

            // Build mode and the unlockables: a cupboard standing in the ship, a table in today's decor selection.
            new GameObject("ShipBuildMode").AddComponent<ShipBuildModeManager>();
            var cupboard = new GameObject("Cupboard");
            cupboard.transform.SetParent(ship.transform, false);
            cupboard.transform.localPosition = new Vector3(6, 0, -4);
            cupboard.AddComponent<NetworkObject>().Spawn();
            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Cupboard", alreadyUnlocked = true, shipObject = cupboard });
            Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Table" });
            var table = ScriptableObject.CreateInstance<TerminalNode>();
            table.shipUnlockableID = 1;
            table.buyUnlockable = true;
            table.itemCost = 120;
            Terminal.ShipDecorSelection.Add(table);
        }

        public PlayerControllerB AddPlayer(string name, int slot)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Round.elevatorTransform, false);
            var p = go.AddComponent<PlayerControllerB>();
            p.playerUsername = name;
            p.playerClientId = (ulong)slot;
            p.actualClientId = (ulong)slot;
            p.playerSteamId = 76561197960265728UL + (ulong)slot;
            p.isPlayerControlled = true;
            p.isInHangarShipRoom = p.isInElevator = true;
            var players = Round.allPlayerScripts.ToList();
            while (players.Count <= slot) players.Add(null);
            players[slot] = p;
            Round.allPlayerScripts = players.ToArray();
            if (!Net.ConnectedClients.ContainsKey((ulong)slot))
                Net.ConnectedClients[(ulong)slot] = new NetworkClient { ClientId = (ulong)slot };
            Round.ClientPlayerList[(ulong)slot] = slot;
            return p;
        }

        private void BuildStore()
        {
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            Terminal.groupCredits = 1000;
            var store = new (string name, int cost)[]
            {
                ("Walkie-talkie", 12), ("Flashlight", 15), ("Shovel", 30), ("Lockpicker", 20),
                ("Pro-flashlight", 25), ("Stun grenade", 30), ("Boombox", 60), ("TZP-Inhalant", 120),
                ("Zap gun", 400), ("Jetpack", 900), ("Extension ladder", 60), ("Radar-booster", 60),
                ("Spray paint", 50), ("Weed killer", 25), ("Belt bag", 45),
            };
            var buy = ScriptableObject.CreateInstance<TerminalKeyword>();
            buy.word = "buy";
            buy.isVerb = true;
            var nouns = new List<CompatibleNoun>();
            var keywords = new List<TerminalKeyword> { buy };
            for (int i = 0; i < store.Length; i++)
            {
                Item item = MakeItem(store[i].name, false, store[i].cost);
                var confirm = ScriptableObject.CreateInstance<TerminalNode>();
                confirm.buyItemIndex = i;
                confirm.itemCost = store[i].cost;
                confirm.isConfirmationNode = false;
                var ask = ScriptableObject.CreateInstance<TerminalNode>();
                ask.buyItemIndex = i;
                ask.itemCost = store[i].cost;
                ask.isConfirmationNode = true;
                var noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.word = store[i].name.ToLowerInvariant();
                ask.terminalOptions = new[] { new CompatibleNoun { noun = noun, result = confirm } };
                nouns.Add(new CompatibleNoun { noun = noun, result = ask });
                keywords.Add(noun);
            }
            var cruiser = ScriptableObject.CreateInstance<TerminalKeyword>();
            cruiser.word = "cruiser";
            var buyCruiser = ScriptableObject.CreateInstance<TerminalNode>();
            buyCruiser.buyVehicleIndex = 0;
            buyCruiser.itemCost = 370;
            var askCruiser = ScriptableObject.CreateInstance<TerminalNode>();
            askCruiser.buyVehicleIndex = 0;
            askCruiser.itemCost = 370;
            askCruiser.isConfirmationNode = true;
            askCruiser.terminalOptions = new[] { new CompatibleNoun { noun = cruiser, result = buyCruiser } };
            nouns.Add(new CompatibleNoun { noun = cruiser, result = askCruiser });
            keywords.Add(cruiser);
            Terminal.buyableVehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Company Cruiser", creditsWorth = 370, vehiclePrefab = CruiserPrefab() } };
            buy.compatibleNouns = nouns.ToArray();
            Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            Terminal.terminalNodes.allKeywords = keywords.ToArray();
            Terminal.buyableItemsList = Items.ToArray();
            Terminal.itemSalesPercentages = Enumerable.Repeat(100, store.Length + 1).ToArray(); // the items, then the cruiser
            Terminal.itemSalesPercentages[6] = 50; // the boombox is on sale
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            Round.allItemsList.itemsList.AddRange(Items);
        }

        /// <summary>An item kind with an inactive prefab the game can spawn copies of.</summary>
        public Item MakeItem(string name, bool scrap, int cost = 0)
        {
            var existing = Items.FirstOrDefault(i => i.itemName == name);
            if (existing != null) return existing;
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.name = name;
            item.itemId = Items.Count;
            item.isScrap = scrap;
            item.creditsWorth = cost;
            var prefab = new GameObject(name);
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<GrabbableObject>().itemProperties = item;
            prefab.SetActive(false);
            item.spawnPrefab = prefab;
            Items.Add(item);
            if (Round?.allItemsList != null) Round.allItemsList.itemsList.Add(item);
            return item;
        }

        /// <summary>A scrap item lying on the ship floor at a ship-local position.</summary>
        public GrabbableObject SpawnScrap(string name, int value, Vector3 shipLocal, Transform parent = null)
        {
            Item kind = MakeItem(name, true);
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>().Spawn();
            var obj = go.AddComponent<GrabbableObject>();
            obj.itemProperties = kind;
            obj.scrapValue = value;
            go.transform.SetParent(parent ?? Round.elevatorTransform, false);
            go.transform.localPosition = shipLocal;
            obj.isInShipRoom = obj.isInElevator = parent == null;
            return obj;
        }

        /// <summary>The host opens the chat box, types the line and presses Enter.</summary>
        public void Type(string line)
        {
            Hud.EnableChat_performed();
            Hud.chatTextField.text = line;
            Hud.SubmitChat_performed();
        }

        /// <summary>Lets simulated time pass so coroutines and delayed lines finish.</summary>
        public void Advance(float seconds) => EngineLoop.Advance(seconds);

        /// <summary>The chat lines shown since the given index.</summary>
        public List<string> ChatSince(int index) => HUDManager.ChatLines.Skip(index).ToList();

        /// <summary>An event word from the console: the game's own method, as the game would call it.</summary>
        public bool Event(string[] words)
        {
            switch (words[0])
            {
                case "start": Round.Start(); return true;
                case "land": Land(words.Length > 1 ? words[1] : "experimentation", words.Length > 2 ? float.Parse(words[2]) / 100f : 1f); return true;
                case "orbit": Orbit(); return true;
                case "dropship" when Dropship != null && words.Length > 1 && words[1] == "land": Dropship.LandWithOrder(Terminal); return true;
                case "dropship" when Dropship != null && words.Length > 1 && words[1] == "open": Dropship.OpenShipDoorsOnServer(); return true;
                case "terminal" when words.Length > 2 && words[1] == "buy": TerminalBuy(words[2], words.Length > 3 ? int.Parse(words[3]) : 1); return true;
                case "load": Load(words[1], words.Skip(2).ToArray()); return true;
                case "client": Client(int.Parse(words[1]), string.Join(" ", words.Skip(2))); return true;
                case "whitelisted": // what a companion plugin asks SimpleSell
                    ulong steamId = Player(int.Parse(words[1])).playerSteamId;
                    Console.WriteLine($"WhitelistInfo.IsWhitelisted({steamId}) = {SimpleSell.WhitelistInfo.IsWhitelisted(steamId)}");
                    return true;
                case "sellapi" when words.Length > 1: return CallSellApi(words[1], string.Join(" ", words.Skip(2)));
                case "cruiser": AddCruiser(words.ElementAtOrDefault(1) == "away" ? new Vector3(90, 0, 60) : words.ElementAtOrDefault(1) == "magnet" ? new Vector3(-14, 0, 0) : CruiserParking, words.ElementAtOrDefault(1) == "magnet"); return true;
                case "spawn": if (words.Length < 3) return false; Spawn(words[1] == "cruiser", words.Skip(2).ToArray()); return true;
                case "stand": if (words.Length < 5) return false; Stand(words[1] == "cruiser", new Vector3(float.Parse(words[2]), float.Parse(words[3]), float.Parse(words[4]))); return true;
                case "place": case "drop": PutDown(string.Join(" ", words.Skip(1)), words[0] == "drop"); return true;
                case "items": foreach (var o in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)) Console.WriteLine("[item] " + Describe(o)); return true;
                case "hour": Clock.globalTime = (words.Length > 1 ? int.Parse(words[1]) : Clock.hour + 1) * Clock.totalTime / Clock.numberOfHours; return true;
                case "eggs": LayEggs(words.Skip(1).Select(int.Parse).ToArray()); return true;
                case "quota": SetQuota(int.Parse(words[1]), words.Length > 2 ? int.Parse(words[2]) : Clock.profitQuota, words.Length > 3 ? int.Parse(words[3]) : Clock.daysUntilDeadline); return true;
                case "tournament": (_loader.GetComponent<SimpleHQ.SimpleHQPlugin>() ?? throw new InvalidOperationException("SimpleHQ isn't loaded (load simplehq)")).Tournament = words.Length < 2 || words[1] == "on"; return true;
                case "body": SpawnBody(words.Length > 1 ? int.Parse(words[1]) : 5); return true;
                case "desk": ClientPutsOnDesk(FindItem(string.Join(" ", words, 1, words.Length - 2)), float.Parse(words[words.Length - 1])); return true;
                case "join": Join(ulong.Parse(words[1]), ulong.Parse(words[2]), ulong.Parse(words.Length > 3 ? words[3] : words[2])); return true;
                case "kick": Round.KickPlayer(int.Parse(words[1])); return true;
                case "msg": Message(ulong.Parse(words[1]), words[2] == "named", string.Join(" ", words.Skip(3))); return true;
                case "rpc": Rpc(ulong.Parse(words[1]), words[2], words.Skip(3).ToArray()); return true;
                default: return false;
            }
        }

        /// <summary>What a companion plugin calls on SellApi: the gear list, or NoteDeskBlocked / ForgetPlacement
        /// on the newest item of that name.</summary>
        public bool CallSellApi(string call, string name)
        {
            if (call == "gear") { Console.WriteLine("SellApi.GearItems() = " + string.Join(", ", SimpleSell.SellApi.GearItems())); return true; }
            if (call != "blocked" && call != "forget") return false;
            var obj = Newest(name) ?? throw new InvalidOperationException("no " + name);
            if (call == "blocked") SimpleSell.SellApi.NoteDeskBlocked(obj);
            else SimpleSell.SellApi.ForgetPlacement(obj);
            Console.WriteLine($"SellApi.{(call == "blocked" ? "NoteDeskBlocked" : "ForgetPlacement")}({obj.itemProperties.itemName})");
            return true;
        }

        /// <summary>
        /// The loader's part for a companion plugin: its plugin table entry and component (SimpleBuy:
        /// the entry only). Options set up its state: simplelobby trust=1,2 allow=stock,sell firewall=on;
        /// simplehq bank=350 tournament=on.
        /// </summary>
        public void Load(string name, params string[] options)
        {
            var opt = options.Select(o => o.Split('=', 2)).ToDictionary(o => o[0], o => o.Length > 1 ? o[1] : "");
            switch (name)
            {
                case "simplelobby":
                    var lobby = LoadPlugin<SimpleLobby.SimpleLobbyPlugin>();
                    if (opt.TryGetValue("trust", out string trust))
                        foreach (string slot in trust.Split(',')) lobby.Whitelist.Add(Player(int.Parse(slot)).playerSteamId);
                    if (opt.TryGetValue("allow", out string allow)) lobby.Commands = allow;
                    lobby.ItemFirewall = opt.TryGetValue("firewall", out string firewall) && firewall != "off";
                    break;
                case "simplehq":
                    var hq = LoadPlugin<SimpleHQ.SimpleHQPlugin>();
                    if (opt.TryGetValue("bank", out string bank)) hq.BankTotal = int.Parse(bank);
                    hq.Tournament = opt.TryGetValue("tournament", out string on) && on != "off";
                    break;
                case "simplebuy":
                    Chainloader.PluginInfos["local.simplebuy"] = new BepInEx.PluginInfo { Metadata = new BepInPlugin("local.simplebuy", "SimpleBuy", "1.0.0") };
                    break;
                default: throw new ArgumentException("no companion named " + name);
            }
        }

        private T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            var plugin = _loader.AddComponent<T>();
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin));
            Chainloader.PluginInfos[meta.GUID] = new BepInEx.PluginInfo { Metadata = meta, Instance = plugin };
            return plugin;
        }

        /// <summary>The player in a slot; a client joins the lobby there if nobody is in it yet.</summary>
        public PlayerControllerB Player(int slot)
            => Round.allPlayerScripts.ElementAtOrDefault(slot) ?? AddPlayer("Client" + slot, slot);

        /// <summary>A client's chat line reaches the host through the game's chat RPC.</summary>
        public void Client(int slot, string text) => Hud.AddPlayerChatMessageServerRpc(text, (int)Player(slot).playerClientId);

        public VehicleController Cruiser;
        /// <summary>Where the cruiser parks by the ship door, within the transfer range.</summary>
        public static readonly Vector3 CruiserParking = new Vector3(-18, 0, 4);

        /// <summary>The cruiser the store sells (an inactive prefab): a body with a solid collider and a bed its items ride on.</summary>
        private static GameObject CruiserPrefab()
        {
            var go = new GameObject("CompanyCruiser");
            go.AddComponent<NetworkObject>();
            go.AddComponent<VehicleController>();
            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<BoxCollider>().size = new Vector3(3, 2, 6);
            var bed = new GameObject("CruiserBed");
            bed.transform.SetParent(go.transform, false);
            var region = bed.AddComponent<PlayerPhysicsRegion>();
            region.physicsTransform = go.transform;
            go.SetActive(false);
            return go;
        }

        /// <summary>The cruiser (the one here, else a new one) stands at a world position. Magneted, the
        /// ship's magnet holds it, so it moves with the ship.</summary>
        public VehicleController AddCruiser(Vector3 position, bool magneted)
        {
            if (Cruiser == null) Cruiser = UnityEngine.Object.FindObjectOfType<VehicleController>();
            if (Cruiser == null)
            {
                var go = UnityEngine.Object.Instantiate(Terminal.buyableVehicles[0].vehiclePrefab);
                go.GetComponent<NetworkObject>().Spawn();
                Cruiser = go.GetComponent<VehicleController>();
            }
            Cruiser.transform.SetParent(magneted ? Round.elevatorTransform : null, false);
            Cruiser.transform.position = position;
            Cruiser.magnetedToShip = magneted;
            Round.magnetOn = Round.isObjectAttachedToMagnet = magneted;
            Round.attachedVehicle = magneted ? Cruiser : null;
            return Cruiser;
        }

        private int _spawned;

        /// <summary>An item on the ship floor or in the cruiser, spawned from its kind's prefab: scrap
        /// worth n, a shotgun with n shells loaded, or a store item with a battery charged n %.</summary>
        public GrabbableObject Spawn(bool inCruiser, string[] words)
        {
            bool hasN = int.TryParse(words[words.Length - 1], out int n);
            string name = string.Join(" ", hasN ? words.Take(words.Length - 1) : words);
            Item kind = Items.FirstOrDefault(i => i.itemName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (kind == null)
            {
                kind = MakeItem(name, true);
                if (name.Equals("shotgun", StringComparison.OrdinalIgnoreCase))
                {
                    UnityEngine.Object.Destroy(kind.spawnPrefab.GetComponent<GrabbableObject>());
                    kind.spawnPrefab.AddComponent<ShotgunItem>().itemProperties = kind;
                }
            }
            int k = _spawned++;
            Transform parent = inCruiser ? (Cruiser != null ? Cruiser : AddCruiser(CruiserParking, false)).transform : Round.elevatorTransform;
            var go = UnityEngine.Object.Instantiate(kind.spawnPrefab, parent);
            go.transform.localPosition = inCruiser ? new Vector3(k % 5 * 0.4f - 0.8f, 0.5f, k / 5 % 5 * 0.5f - 1f) : new Vector3(k % 8 * 0.5f - 4f, 0, -3f - k / 8 % 4 * 0.5f);
            go.GetComponent<NetworkObject>().Spawn();
            var obj = go.GetComponent<GrabbableObject>();
            obj.isInShipRoom = obj.isInElevator = !inCruiser;
            if (obj is ShotgunItem gun) { gun.shellsLoaded = n; obj.scrapValue = 30; }
            else if (kind.isScrap) obj.scrapValue = hasN ? n : 10;
            else if (hasN) { kind.requiresBattery = true; obj.insertedBattery = new Battery(n <= 0, n / 100f); }
            return obj;
        }

        /// <summary>The host walks to a spot on the ship floor or in the cruiser (local position).</summary>
        public void Stand(bool inCruiser, Vector3 local)
        {
            HostPlayer.transform.SetParent(inCruiser ? (Cruiser != null ? Cruiser : AddCruiser(CruiserParking, false)).transform : Round.elevatorTransform, false);
            HostPlayer.transform.localPosition = local;
            HostPlayer.isInHangarShipRoom = HostPlayer.isInElevator = !inCruiser;
        }

        /// <summary>The host picks up the newest item of that name and puts it down where they stand:
        /// placed on the surface there (PlaceGrabbableObject) or dropped (SetObjectAsNoLongerHeld).</summary>
        public GrabbableObject PutDown(string name, bool drop)
        {
            var obj = Newest(name);
            if (obj == null) { Console.WriteLine("(no " + name + " to pick up)"); return null; }
            return PutDown(obj, drop);
        }

        /// <summary>The newest item of that name that nobody holds.</summary>
        private static GrabbableObject Newest(string name) => UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .LastOrDefault(o => !o.isHeld && o.itemProperties.itemName.Equals(name, StringComparison.OrdinalIgnoreCase));

        public GrabbableObject PutDown(GrabbableObject obj, bool drop)
        {
            obj.isHeld = obj.heldByPlayerOnServer = true;
            obj.playerHeldBy = HostPlayer;
            obj.transform.SetParent(HostPlayer.transform, false);
            Transform at = HostPlayer.transform;
            if (!drop) HostPlayer.PlaceGrabbableObject(at.parent, at.localPosition, false, obj);
            else if (HostPlayer.isInElevator) HostPlayer.SetObjectAsNoLongerHeld(true, HostPlayer.isInHangarShipRoom, at.localPosition, obj);
            else HostPlayer.SetObjectAsNoLongerHeld(false, false, at.position, obj);
            return obj;
        }

        /// <summary>"Gold bar $80 on ship (2.00, 0.00, 1.00)": what the host sees of an item and where it lies.</summary>
        public static string Describe(GrabbableObject o)
        {
            string where = o.transform.parent == null ? "loose" : o.transform.parent.GetComponent<VehicleController>() != null ? "in cruiser" : "on ship";
            string extra = o is ShotgunItem gun ? " @" + gun.shellsLoaded : o.insertedBattery != null ? " " + Mathf.RoundToInt(o.insertedBattery.charge * 100) + "%" : " $" + o.scrapValue;
            return o.itemProperties.itemName + extra + " " + where + " " + o.transform.localPosition;
        }

        public DepositItemsDesk Desk;
        public ItemDropship Dropship;

        /// <summary>Someone at the terminal types "buy &lt;item&gt;", an amount, and confirms.</summary>
        public void TerminalBuy(string noun, int amount)
        {
            var buy = Terminal.terminalNodes.allKeywords[0].compatibleNouns.First(n => n.noun.word.StartsWith(noun));
            Terminal.playerDefinedAmount = amount;
            Terminal.LoadNewNodeIfAffordable(buy.result.terminalOptions[0].result);
        }

        /// <summary>The ship lands on a moon; at the Company the sell desk is there, buying at the given rate.</summary>
        public void Land(string moon, float companyBuyingRate = 1f)
        {
            Round.StartGame();
            bool company = moon.StartsWith("comp") || moon.StartsWith("gord");
            Round.currentLevel = Round.levels[company ? 3 : Math.Max(0, Array.FindIndex(Round.levels, l => l.PlanetName.Equals(moon, StringComparison.OrdinalIgnoreCase)))];
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
            var dropship = new GameObject("ItemShip");
            dropship.AddComponent<NetworkObject>().Spawn();
            dropship.transform.position = new Vector3(20, 0, 15);
            Dropship = dropship.AddComponent<ItemDropship>();
            if (!company) { BuildMoon(moon); return; }
            Round.companyBuyingRate = companyBuyingRate;
            var go = new GameObject("DepositItemsDesk");
            go.AddComponent<NetworkObject>().Spawn();
            go.transform.position = new Vector3(30, 0, 0);
            Desk = go.AddComponent<DepositItemsDesk>();
            var trigger = new GameObject("DeskTrigger");
            trigger.transform.SetParent(go.transform, false);
            Desk.triggerCollider = trigger.AddComponent<BoxCollider>();
            Desk.triggerCollider.isTrigger = true;
            Desk.triggerCollider.size = new Vector3(2, 1, 1);
        }

        /// <summary>The ship takes off and reaches orbit: the moon's objects are gone.</summary>
        public void Orbit()
        {
            if (Desk != null) UnityEngine.Object.Destroy(Desk.gameObject);
            if (Dropship != null) UnityEngine.Object.Destroy(Dropship.gameObject);
            if (Moon != null) UnityEngine.Object.Destroy(Moon);
            Round.currentLevel = null;
            Round.ShipLeave();
            Round.ShipHasLeft();
            Round.SetShipReadyToLand();
        }

        /// <summary>A client asks to join: its Steam-verified connection, approval (payload
        /// "version,claimedId"), then the host connects it to a free seat and Steam lists it.</summary>
        public bool Join(ulong client, ulong steamId, ulong claimedId)
        {
            ((SteamTransport)Net.NetworkConfig.NetworkTransport).Connect(client, steamId);
            var request = new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = client, Payload = System.Text.Encoding.ASCII.GetBytes("v1," + claimedId) };
            var response = new NetworkManager.ConnectionApprovalResponse();
            GameNetworkManager.Instance.ConnectionApproval(request, response);
            if (!response.Approved)
            {
                Console.WriteLine($"[net] client {client} refused: {response.Reason}");
                return false;
            }
            // The client takes the first free seat (a new one when all are taken), with its name and claimed id.
            var seat = Round.allPlayerScripts.FirstOrDefault(p => p != null && !p.isPlayerControlled);
            if (seat == null)
            {
                seat = AddPlayer("", Round.allPlayerScripts.Length);
                seat.isPlayerControlled = false;
                Net.ConnectedClients.Remove(seat.playerClientId);
                Round.ClientPlayerList.Remove(seat.playerClientId);
            }
            seat.playerUsername = seat.gameObject.name = "Player" + client;
            seat.playerSteamId = claimedId;
            Net.ConnectedClients[client] = new NetworkClient { ClientId = client };
            Round.OnClientConnect(client);
            GameNetworkManager.Instance.currentLobby?.AddMember(steamId);
            GameNetworkManager.Instance.SteamMatchmaking_OnLobbyMemberJoined(GameNetworkManager.Instance.currentLobby ?? default, steamId);
            return true;
        }

        /// <summary>A client's named (by name hash) or unnamed custom message reaches the host.</summary>
        public void Message(ulong client, bool named, string name)
        {
            if (named) Net.CustomMessagingManager.InvokeNamedMessage(XXHash.Hash64(name), client, new FastBufferReader());
            else Net.CustomMessagingManager.InvokeUnnamedMessage(client, new FastBufferReader());
        }

        /// <summary>A client's server RPC ("Type.Method" and its arguments) reaches the host through the
        /// type's __rpc_handler. int[] as "1,2,3", a Vector3 as "x,y,z", an object reference as the
        /// object's name; a string or reference argument takes the spare words.</summary>
        public void Rpc(ulong client, string typeAndMethod, string[] args)
        {
            string[] tm = typeAndMethod.Split('.');
            Type type = typeof(StartOfRound).Assembly.GetType(tm[0]);
            var ps = type?.GetMethod(tm[1])?.GetParameters() ?? throw new InvalidOperationException("no server RPC " + typeAndMethod);
            var values = new List<object>();
            int a = 0;
            foreach (var p in ps)
            {
                Type t = p.ParameterType;
                bool wide = t == typeof(string) || t == typeof(NetworkObjectReference);
                string word = wide ? string.Join(" ", args.Skip(a).Take(args.Length - ps.Length + 1)) : args[a];
                a += wide ? args.Length - ps.Length + 1 : 1;
                values.Add(t == typeof(int[]) ? word.Split(',').Select(int.Parse).ToArray()
                    : t == typeof(Vector3) ? (object)Vector(word)
                    : t == typeof(NetworkObjectReference) ? (object)(NetworkObjectReference)UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None).First(o => o.gameObject.name == word)
                    : t == typeof(string) ? word : Convert.ChangeType(word, t, System.Globalization.CultureInfo.InvariantCulture));
            }
            var target = UnityEngine.Object.FindObjectsByType<NetworkBehaviour>(FindObjectsSortMode.None).First(b => b.GetType() == type);
            ServerRpc(client, target, tm[1], values.ToArray());
        }

        /// <summary>"x,y,z" as a Vector3.</summary>
        private static Vector3 Vector(string xyz)
        {
            float[] f = xyz.Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }

        /// <summary>A client's server RPC on the target reaches the host through its type's __rpc_handler, with the
        /// sender's id; SimpleLobby, when loaded, knows the sender while the handler runs.</summary>
        public static void ServerRpc(ulong client, NetworkBehaviour target, string method, params object[] values)
        {
            var handler = target.GetType().GetMethod("__rpc_handler_" + XXHash.Hash32(method), BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new InvalidOperationException("no server RPC " + target.GetType().Name + "." + method);
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = client } } };
            var lobby = UnityEngine.Object.FindObjectOfType<SimpleLobby.SimpleLobbyPlugin>();
            if (lobby != null) lobby.RemoteSender = client;
            try { handler.Invoke(null, new object[] { target, new FastBufferReader(values), rpcParams }); }
            finally { if (lobby != null) lobby.RemoteSender = ulong.MaxValue; }
        }

        public GameObject Moon;

        /// <summary>The moon's level is generated: its interior, scrap and a hive outside the ship; then
        /// every player has finished generating it and the ship lands (doors opening a few seconds later).</summary>
        private void BuildMoon(string moon)
        {
            Moon = new GameObject("Moon");
            Moon.transform.position = new Vector3(100, 0, 0);
            RoundManager.Instance.currentDungeonType = Round.currentLevel.levelID;
            SpawnScrap("Cash register", 80, new Vector3(0, 0, 5), Moon.transform);
            SpawnScrap("Brass bell", 48, new Vector3(2, 0, 5), Moon.transform);
            SpawnScrap("Hive", 60, new Vector3(-10, 0, 20), Moon.transform);
            RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
        }

        /// <summary>A Sapsucker nest on the moon lays its eggs.</summary>
        public void LayEggs(int[] values)
        {
            var nest = UnityEngine.Object.FindObjectOfType<GiantKiwiAI>();
            if (nest == null)
            {
                var go = new GameObject("GiantKiwi");
                go.AddComponent<NetworkObject>().Spawn();
                go.transform.SetParent(Moon?.transform, false);
                nest = go.AddComponent<GiantKiwiAI>();
                nest.eggProperties = MakeItem("Egg", true);
            }
            nest.SpawnEggsClientRpc(values);
        }

        /// <summary>The quota figures: sold so far, the quota, days before the deadline (at a day's start).</summary>
        public void SetQuota(int fulfilled, int quota, int days)
        {
            Clock.quotaFulfilled = fulfilled;
            Clock.profitQuota = quota;
            Clock.daysUntilDeadline = days;
            Clock.timeUntilDeadline = days * Clock.totalTime;
        }

        /// <summary>A free spot on the ship floor for the next body.</summary>
        private Vector3 NextSpot() { _spawned++; return new Vector3(-6 + _spawned % 12, 0, -3 + _spawned / 12 % 6); }

        /// <summary>A dead player's body lying on the ship floor.</summary>
        public GrabbableObject SpawnBody(int value)
        {
            var go = new GameObject("Body");
            go.AddComponent<NetworkObject>().Spawn();
            var body = go.AddComponent<RagdollGrabbableObject>();
            body.itemProperties = MakeItem("Body", false);
            body.scrapValue = value;
            go.transform.SetParent(Round.elevatorTransform, false);
            go.transform.localPosition = NextSpot();
            body.isInShipRoom = body.isInElevator = true;
            return body;
        }

        /// <summary>The first item of that name (case-insensitive prefix) not on the desk.</summary>
        public GrabbableObject FindItem(string name) => UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .First(o => o.itemProperties != null && o.itemProperties.itemName.StartsWith(name, StringComparison.OrdinalIgnoreCase) && (Desk == null || !Desk.itemsOnCounter.Contains(o)));

        /// <summary>Client 1, standing at the desk, puts an item lying the given distance away on it: its server RPC reaches the host.</summary>
        public void ClientPutsOnDesk(GrabbableObject item, float metres)
        {
            Transform client = Player(1).transform;
            client.SetParent(null, false);
            client.position = Desk.triggerCollider.bounds.center;
            item.transform.SetParent(null, false);
            item.transform.position = Desk.triggerCollider.bounds.center - new Vector3(metres, 0, 0);
            item.isInShipRoom = item.isInElevator = false;
            ServerRpc(1, Desk, nameof(DepositItemsDesk.AddObjectToDeskServerRpc), (NetworkObjectReference)item.NetworkObject);
        }
    }
}
