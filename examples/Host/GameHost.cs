// The start: does the loader's part (config folder, plugin table, the plugin created as a
// component so Awake runs) and the game's part (a small lobby, ship, store and HUD), then takes
// host chat lines and event words. Tests build the same scene through this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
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

        /// <summary>The loader's part: a config folder, the plugin table entry, the plugin component.</summary>
        public static GameHost Start(string configDir)
        {
            EngineLoop.Reset();
            HUDManager.ChatLines.Clear();
            Chainloader.PluginInfos.Clear();
            new Harmony("host.loader").UnpatchAll("local.simplesell"); // a new start is a new process: no patches yet
            Paths.ConfigPath = configDir;
            Directory.CreateDirectory(configDir);

            var host = new GameHost();
            var loader = new GameObject("BepInEx_Manager");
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
            Net.StartHost();

            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Clock = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            new GameObject("RoundManager").AddComponent<RoundManager>();

            // The ship: its floor is the elevator transform; the room is a 20 × 6 × 10 box.
            var ship = new GameObject("HangarShip");
            ship.AddComponent<NetworkObject>().Spawn();
            Round.elevatorTransform = ship.transform;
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

            HostPlayer = AddPlayer("Host", 0);
            HostPlayer.isHostPlayerObject = true;
            gnm.localPlayerController = HostPlayer;

            Hud = new GameObject("HUD").AddComponent<HUDManager>();
            Hud.chatTextField = new GameObject("ChatTextField").AddComponent<TMP_InputField>();
            Hud.moneyRewardsListText = new GameObject("MoneyRewardsList").AddComponent<TextMeshProUGUI>();
            Hud.moneyRewardsTotalText = new GameObject("MoneyRewardsTotal").AddComponent<TextMeshProUGUI>();

            BuildStore();
            SpawnScrap("Gold bar", 120, new Vector3(2, 0, 1));
            SpawnScrap("Airhorn", 52, new Vector3(3, 0, -1));
            SpawnScrap("Large axle", 36, new Vector3(4, 0, 2));
        }

        public PlayerControllerB AddPlayer(string name, int slot)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Round.elevatorTransform, false);
            var p = go.AddComponent<PlayerControllerB>();
            p.playerUsername = name;
            p.playerClientId = (ulong)slot;
            p.actualClientId = (ulong)slot;
            p.isPlayerControlled = true;
            p.isInHangarShipRoom = p.isInElevator = true;
            var players = Round.allPlayerScripts.ToList();
            while (players.Count <= slot) players.Add(null);
            players[slot] = p;
            Round.allPlayerScripts = players.ToArray();
            if (!Net.ConnectedClients.ContainsKey((ulong)slot))
                Net.ConnectedClients[(ulong)slot] = new NetworkClient { ClientId = (ulong)slot };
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
            buy.compatibleNouns = nouns.ToArray();
            Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            Terminal.terminalNodes.allKeywords = keywords.ToArray();
            Terminal.buyableItemsList = Items.ToArray();
            Terminal.itemSalesPercentages = Enumerable.Repeat(100, store.Length).ToArray();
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
                case "scrap": AddScrap(words); return true;
                case "body": SpawnBody(words.Length > 1 ? int.Parse(words[1]) : 5); return true;
                case "cruiser": AddCruiser(new Vector3(-16, 0, 0), words.Length > 1 && words[1] == "magnet"); return true;
                case "desk": ClientPutsOnDesk(FindItem(string.Join(" ", words, 1, words.Length - 2)), float.Parse(words[words.Length - 1])); return true;
                default: return false;
            }
        }

        public DepositItemsDesk Desk;

        /// <summary>The ship lands on a moon; at the Company the sell desk is there, buying at the given rate.</summary>
        public void Land(string moon, float companyBuyingRate = 1f)
        {
            bool company = moon.StartsWith("comp") || moon.StartsWith("gord");
            Round.currentLevel = new SelectableLevel { levelID = company ? 3 : 0, PlanetName = company ? "71 Gordion" : "41 Experimentation", planetHasTime = !company };
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
            if (!company) return;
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
            Round.currentLevel = null;
            Round.ShipHasLeft();
        }

        private int _spawned;

        /// <summary>A free spot on the ship floor (or the cruiser bed) for the next spawned item.</summary>
        private Vector3 NextSpot() { _spawned++; return new Vector3(-6 + _spawned % 12, 0, -3 + _spawned / 12 % 6); }

        /// <summary>scrap &lt;name&gt; &lt;value&gt; [ship|cruiser]: a scrap item on the ship floor or in the cruiser.</summary>
        private void AddScrap(string[] words)
        {
            bool cruiser = words[words.Length - 1] == "cruiser";
            int last = words[words.Length - 1] == "ship" || cruiser ? words.Length - 2 : words.Length - 1;
            Transform parent = null;
            if (cruiser) parent = (UnityEngine.Object.FindObjectOfType<VehicleController>() ?? AddCruiser(new Vector3(-16, 0, 0), false)).transform;
            SpawnScrap(string.Join(" ", words, 1, last - 1), int.Parse(words[last]), NextSpot() * (cruiser ? 0.2f : 1f), parent);
        }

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

        /// <summary>The cruiser: a vehicle with a solid body of a few metres, magneted to the ship or parked.</summary>
        public VehicleController AddCruiser(Vector3 position, bool magneted)
        {
            var go = new GameObject("CompanyCruiser");
            go.AddComponent<NetworkObject>().Spawn();
            go.transform.position = position;
            var cruiser = go.AddComponent<VehicleController>();
            cruiser.magnetedToShip = magneted;
            var frame = new GameObject("CruiserBody");
            frame.transform.SetParent(go.transform, false);
            frame.AddComponent<BoxCollider>().size = new Vector3(3, 2, 6);
            return cruiser;
        }

        /// <summary>The first item of that name (case-insensitive prefix) not on the desk.</summary>
        public GrabbableObject FindItem(string name) => UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .First(o => o.itemProperties != null && o.itemProperties.itemName.StartsWith(name, StringComparison.OrdinalIgnoreCase) && (Desk == null || !Desk.itemsOnCounter.Contains(o)));

        /// <summary>Client 1, standing the given distance from the desk, puts the item on it: its server RPC reaches the host.</summary>
        public void ClientPutsOnDesk(GrabbableObject item, float metres)
        {
            item.transform.SetParent(null, false);
            item.transform.position = Desk.triggerCollider.bounds.center - new Vector3(metres, 0, 0);
            item.isInShipRoom = item.isInElevator = false;
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = 1 } } };
            DepositItemsDesk.__rpc_handler_4001(Desk, new FastBufferReader((NetworkObjectReference)item.NetworkObject), rpcParams);
        }
    }
}
