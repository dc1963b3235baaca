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
            Net.NetworkConfig.NetworkTransport = Net.gameObject.AddComponent<SteamTransport>();
            Net.StartHost();

            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Net.OnClientDisconnectCallback += gnm.Singleton_OnClientDisconnectCallback;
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
            HostPlayer.playerSteamId = 76561190000000000;
            gnm.localPlayerController = HostPlayer;

            Hud = new GameObject("HUD").AddComponent<HUDManager>();
            Hud.gameObject.AddComponent<NetworkObject>().Spawn();
            Hud.chatTextField = new GameObject("ChatTextField").AddComponent<TMP_InputField>();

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
            gnm.SteamMatchmaking_OnLobbyCreated(Steamworks.Result.OK, new Steamworks.Data.Lobby(1));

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
                case "join": Join(ulong.Parse(words[1]), ulong.Parse(words[2]), ulong.Parse(words.Length > 3 ? words[3] : words[2])); return true;
                case "kick": Round.KickPlayer(int.Parse(words[1])); return true;
                case "msg": Message(ulong.Parse(words[1]), words[2] == "named", string.Join(" ", words.Skip(3))); return true;
                case "rpc": Rpc(ulong.Parse(words[1]), words[2], words.Skip(3).ToArray()); return true;
                default: return false;
            }
        }

        public DepositItemsDesk Desk;

        /// <summary>The ship lands on a moon; at the Company the sell desk is there, buying at the given rate.</summary>
        public void Land(string moon, float companyBuyingRate = 1f)
        {
            Round.StartGame();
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
        /// type's __rpc_handler. int[] as "1,2,3", an object reference as the object's name; a string
        /// or reference argument takes the spare words.</summary>
        public void Rpc(ulong client, string typeAndMethod, string[] args)
        {
            string[] tm = typeAndMethod.Split('.');
            Type type = typeof(StartOfRound).Assembly.GetType(tm[0]);
            var ps = type.GetMethod(tm[1]).GetParameters();
            var values = new List<object>();
            int a = 0;
            foreach (var p in ps)
            {
                Type t = p.ParameterType;
                bool wide = t == typeof(string) || t == typeof(NetworkObjectReference);
                string word = wide ? string.Join(" ", args.Skip(a).Take(args.Length - ps.Length + 1)) : args[a];
                a += wide ? args.Length - ps.Length + 1 : 1;
                values.Add(t == typeof(int[]) ? word.Split(',').Select(int.Parse).ToArray()
                    : t == typeof(NetworkObjectReference) ? (object)(NetworkObjectReference)UnityEngine.Object.FindObjectsByType<NetworkObject>(FindObjectsSortMode.None).First(o => o.gameObject.name == word)
                    : t == typeof(string) ? word : Convert.ChangeType(word, t, System.Globalization.CultureInfo.InvariantCulture));
            }
            var target = UnityEngine.Object.FindObjectsByType<NetworkBehaviour>(FindObjectsSortMode.None).First(b => b.GetType() == type);
            var handler = type.GetMethod("__rpc_handler_" + XXHash.Hash32(tm[1]), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var rpcParams = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = client } } };
            handler.Invoke(null, new object[] { target, new FastBufferReader(values.ToArray()), rpcParams });
        }
    }
}
