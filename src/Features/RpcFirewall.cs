using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell.Features
{
    /// <summary>
    /// Server-side checks for ServerRpcs that the game otherwise accepts from any client without
    /// validation. These include starting and ending the round, buying unlockables, returning them
    /// from storage, and reporting players as loaded.
    ///
    /// There are two parts:
    ///  - GUARDS are Harmony prefixes on specific RPCs. Each may refuse a call that a remote
    ///    client could not legitimately have made.
    ///  - A generic prefix and finalizer on every ServerRpc handler of the watched types record
    ///    who sent the call. This gives the guards a real sender to check and to blame.
    /// </summary>
    internal static class RpcFirewall
    {
        [ThreadStatic] private static ulong? _currentSender;
        [ThreadStatic] private static bool _consumed; // claim-the-sender-once; see Remote()

        /// <summary>Installs the RPC seam + guards (called from Plugin.Awake).</summary>
        internal static void Install(Harmony harmony)
        {
            int installed = 0;

            // --- Guards on specific RPCs ---------------------------------------------------------
            installed += Guard(harmony, typeof(StartMatchLever), nameof(StartMatchLever.PlayLeverPullEffectsServerRpc), typeof(LeverEffectsGuard));
            installed += Guard(harmony, typeof(StartOfRound), nameof(StartOfRound.StartGameServerRpc), typeof(StartGameGuard));
            installed += Guard(harmony, typeof(StartOfRound), nameof(StartOfRound.EndGameServerRpc), typeof(EndGameGuard));
            installed += Guard(harmony, typeof(StartOfRound), nameof(StartOfRound.PlayerLoadedServerRpc), typeof(PlayerLoadedGuard));
            installed += Guard(harmony, typeof(StartOfRound), nameof(StartOfRound.BuyShipUnlockableServerRpc), typeof(UnlockableGuard));
            installed += Guard(harmony, typeof(StartOfRound), nameof(StartOfRound.ReturnUnlockableFromStorageServerRpc), typeof(StorageReturnGuard));
            installed += Guard(harmony, typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), typeof(ChangeLevelGuard));
            installed += Guard(harmony, typeof(Terminal), nameof(Terminal.BuyItemsServerRpc), typeof(BuyItemsGuard));
            installed += Guard(harmony, typeof(Terminal), nameof(Terminal.BuyVehicleServerRpc), typeof(BuyVehicleGuard));
            installed += Guard(harmony, typeof(Terminal), nameof(Terminal.SyncGroupCreditsServerRpc), typeof(SyncCreditsGuard));
            installed += Guard(harmony, typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.PlaceShipObjectServerRpc), typeof(PlaceObjectGuard));
            installed += Guard(harmony, typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.StoreObjectServerRpc), typeof(StoreObjectGuard));
            // Raised priority so the chat guard runs ahead of default-priority prefixes.
            installed += Guard(harmony, typeof(HUDManager), nameof(HUDManager.AddPlayerChatMessageServerRpc), typeof(ChatSpoofGuard), priority: 900);
            // The game's debug RPCs: a client calling them is never legitimate.
            foreach (var debugMethod in DebugRpcGuard.TargetMethods())
                installed += Guard(harmony, debugMethod, typeof(DebugRpcGuard));
            installed += ItemFirewall.Install(harmony);

            // --- Generic sender attribution for every ServerRpc handler of the watched types --------
            int attributed = 0;
            var prefixParams = new HarmonyMethod(typeof(RpcFirewall), nameof(HandlerPrefix));
            var prefixArgs = new HarmonyMethod(typeof(RpcFirewall), nameof(HandlerPrefixArgs));
            var finalizer = new HarmonyMethod(typeof(RpcFirewall), nameof(HandlerFinalizer));
            foreach (var type in WatchedTypes)
            {
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                {
                    if (!method.IsStatic || !method.Name.StartsWith("__rpc_handler_")) continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length != 3) continue;
                    try
                    {
                        bool takesRpcParams = parameters[2].Name == "rpcParams";
                        harmony.Patch(method, takesRpcParams ? prefixParams : prefixArgs, postfix: null, finalizer: finalizer);
                        attributed++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Logger.LogError($"[RpcFirewall] couldn't wrap {type.Name}.{method.Name}: {e.Message}");
                    }
                }
            }

            Plugin.Logger.LogInfo($"[RpcFirewall] {installed} guard(s), sender attribution on {attributed} RPC handler(s); firewall " +
                                  (ModConfig.FirewallEnabled.Value ? "ON" : "OFF") + ", auto-ban for forged RPCs " +
                                  (ModConfig.BanForgedRpc.Value ? "ON" : "OFF") + ".");
        }

        /// <summary>Prefix for handlers whose third argument is the __RpcParams itself.</summary>
        private static void HandlerPrefix(__RpcParams rpcParams, out ulong? __state)
        {
            __state = _currentSender;
            _currentSender = rpcParams.Server.Receive.SenderClientId;
            _consumed = false;
        }

        /// <summary>Prefix for handlers whose third argument is (or can be) the __RpcParams.</summary>
        private static void HandlerPrefixArgs(object[] __args, out ulong? __state)
        {
            __state = _currentSender;
            _currentSender = (__args != null && __args.Length > 2 && __args[2] is __RpcParams rp)
                ? rp.Server.Receive.SenderClientId : null;
            _consumed = false;
        }

        /// <summary>Patches one method of a type with a guard's Prefix. Returns 1 when installed, 0 otherwise.</summary>
        internal static int Guard(Harmony harmony, Type type, string method, Type guard, int priority = -1)
            => Guard(harmony, AccessTools.Method(type, method), guard, priority, type.Name + "." + method);

        /// <summary>Patches a method with a guard's Prefix. Returns 1 when installed, 0 otherwise.</summary>
        internal static int Guard(Harmony harmony, System.Reflection.MethodBase original, Type guard, int priority = -1, string label = null)
        {
            if (label == null)
                label = original != null ? original.DeclaringType?.Name + "." + original.Name : "?";
            try
            {
                if (original == null) throw new MissingMethodException(label);
                var prefix = new HarmonyMethod(AccessTools.Method(guard, "Prefix"));
                if (priority >= 0) prefix.priority = priority;
                harmony.Patch(original, prefix);
                return 1;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RpcFirewall] guard for {label} NOT installed: {e.Message}");
                return 0;
            }
        }

        /// <summary>Restores the outer sender after a handler, also when it threw.</summary>
        private static Exception HandlerFinalizer(Exception __exception, ulong? __state)
        {
            _currentSender = __state;
            _consumed = false;
            return __exception;
        }

        /// <summary>
        /// Who a ServerRpc call comes from. This is true and filled in only for a real remote
        /// client's call: the firewall is on, we are the server, and the sender is not us.
        /// The captured sender is consumed here, so only the first check within a handler sees it.
        /// </summary>
        internal static bool Remote(out ulong sender, out PlayerControllerB player)
        {
            sender = 0;
            player = null;
            if (!ModConfig.FirewallEnabled.Value || _currentSender == null) return false;
            if (_consumed) return false;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return false;
            _consumed = true;
            sender = _currentSender.Value;
            if (sender == 0 || sender == nm.LocalClientId) return false; // not traceable to a remote client
            var round = StartOfRound.Instance;
            if (round?.ClientPlayerList != null && round.allPlayerScripts != null &&
                round.ClientPlayerList.TryGetValue(sender, out int idx) &&
                idx >= 0 && idx < round.allPlayerScripts.Length)
            {
                var candidate = round.allPlayerScripts[idx];
                if (candidate != null && (candidate.isPlayerControlled || candidate.isPlayerDead)) player = candidate;
            }
            return true;
        }

        /// <summary>
        /// A remote client sent the current ServerRpc and we are the server. This does not
        /// consume the sender and does not look up a player object. It is false when the call
        /// is local (the host's own machine), untraceable, or already consumed.
        /// </summary>
        internal static bool RemoteSender(out ulong sender)
        {
            sender = 0;
            var nm = NetworkManager.Singleton;
            if (_currentSender == null || _consumed || nm == null || !nm.IsServer) return false;
            sender = _currentSender.Value;
            return sender != 0 && sender != nm.LocalClientId;
        }

        /// <summary>Resets the behaviour's RPC execution stage so that a ClientRpc called from a refused ServerRpc is actually sent.</summary>
        internal static void ToSendStage(NetworkBehaviour nb)
        {
            if (nb != null) nb.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.None;
        }

        /// <summary>True when the sender made more than max calls for the key within the last windowSec seconds.</summary>
        internal static bool OverRate(ulong sender, string key, int max, float windowSec)
        {
            if (!_rate.TryGetValue((sender, key), out var calls)) _rate[(sender, key)] = calls = new Queue<float>();
            float now = Time.realtimeSinceStartup;
            while (calls.Count > 0 && now - calls.Peek() > windowSec) calls.Dequeue();
            calls.Enqueue(now);
            return calls.Count > max;
        }

        /// <summary>Distance from a player to a net object; float.MaxValue when either is gone.</summary>
        internal static float Dist(PlayerControllerB player, Component target)
            => player == null || target == null ? float.MaxValue : Vector3.Distance(player.transform.position, target.transform.position);

        /// <summary>Nearest distance from a player to any of the given components; float.MaxValue when none exist.</summary>
        internal static float MinDist(PlayerControllerB player, params Component[] anchors)
        {
            float best = float.MaxValue;
            if (player == null || anchors == null) return best;
            foreach (var c in anchors)
                if (c != null) best = Math.Min(best, Vector3.Distance(player.transform.position, c.transform.position));
            return best;
        }

        /// <summary>Distance from a player to the start lever (0 when the lever isn't spawned).</summary>
        internal static float LeverDist(PlayerControllerB player)
        {
            var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            return lever == null ? 0f : MinDist(player, lever, lever.triggerScript, lever.leverAnimatorObject);
        }

        /// <summary>Distance from a player to the terminal or its UI screen, whichever is nearer (0 when there is no terminal).</summary>
        internal static float TerminalDist(PlayerControllerB player, Terminal term)
            => term == null ? 0f : MinDist(player, term, term.terminalUIScreen);

        /// <summary>True when a player is in the ship. The hangar-room flag is used first, then the
        /// inner-room bounds grown by 3 units. When there are no bounds, this is true.</summary>
        internal static bool InShip(PlayerControllerB player)
        {
            if (player == null) return false;
            if (player.isInHangarShipRoom) return true;
            var inner = StartOfRound.Instance?.shipInnerRoomBounds;
            if (inner == null) return true;
            var bounds = inner.bounds;
            bounds.Expand(3f);
            return bounds.Contains(player.transform.position);
        }

        /// <summary>True when a position is inside the ship's inner room, grown by the furniture
        /// margin. Fails open (true) when the bounds are missing.</summary>
        internal static bool InsideShipRoom(Vector3 pos)
        {
            var inner = StartOfRound.Instance?.shipInnerRoomBounds;
            if (inner == null) return true;
            var bounds = inner.bounds;
            bounds.Expand(ModConfig.FurnitureBoundsMargin.Value * 2.0f);
            return bounds.Contains(pos);
        }

        internal static string Who(ulong sender, PlayerControllerB player)
            => $"{(player != null ? player.playerUsername : LobbyGuard.ResolveName(sender))} (client {sender}, steam {SimpleSell.Core.TrueSteamId.For(sender)})";
        internal static void Refuse(ulong sender, PlayerControllerB player, string rpc, string why)
            => Plugin.Logger.LogWarning($"[RpcFirewall] REFUSED {rpc} from {Who(sender, player)}: {why}");

        /// <summary>A call that no legitimate client could send. It is always logged. When auto-ban
        /// is off, it is reported as modded traffic. Otherwise the sender is banned once per session
        /// through LobbyGuard.AutoBan.</summary>
        internal static void Forged(ulong sender, PlayerControllerB player, string rpc, string why)
        {
            Plugin.Logger.LogWarning($"[RpcFirewall] FORGED {rpc} from {Who(sender, player)}: {why}");
            if (!ModConfig.BanForgedRpc.Value) { Plugin.Logger.LogWarning("[RpcFirewall] auto-ban is off ([Firewall] BanForgedRpc = false); flagging only."); LobbyGuard.OnModdedTraffic(sender, "forged " + rpc); return; }
            if (!_banned.Add(sender)) return;
            LobbyGuard.AutoBan(sender, player, "forged " + rpc + ": " + why);
        }

        /// <summary>Records when a remote sender's lever-pull RPC arrived.</summary>
        internal static void NoteLeverPull(ulong sender) => _leverPulledAt[sender] = Time.realtimeSinceStartup;

        /// <summary>Somebody (the host included) pulled the lever.</summary>
        internal static void NoteAnyLeverPull() => _anyLeverPullAt = Time.realtimeSinceStartup;

        /// <summary>Anyone pulled the lever within the acceptance window.</summary>
        internal static bool AnyLeverPullRecently()
            => Time.realtimeSinceStartup - _anyLeverPullAt <= ModConfig.LeverPullWindowSeconds.Value;

        /// <summary>The sender pulled the lever within the acceptance window.</summary>
        internal static bool PulledLeverRecently(ulong sender)
            => _leverPulledAt.TryGetValue(sender, out float pulledAt) && Time.realtimeSinceStartup - pulledAt <= ModConfig.LeverPullWindowSeconds.Value;

        private static TerminalNode[] Nodes() => Resources.FindObjectsOfTypeAll<TerminalNode>();

        /// <summary>Lowest price of travelling to a level among the TerminalNodes with
        /// <c>buyRerouteToMoon == levelId</c>. Returns -1 when no store node prices this level.</summary>
        internal static int RoutePrice(int levelId)
        {
            int best = -1;
            foreach (var n in Nodes())
                if (n != null && n.buyRerouteToMoon == levelId && levelId >= 0)
                    best = best < 0 ? Math.Max(0, n.itemCost) : Math.Min(best, Math.Max(0, n.itemCost));
            return best;
        }

        /// <summary>Lowest price of one unlockable among its shop selection node and every store node
        /// selling its slot. Returns -1 when it is not sold anywhere.</summary>
        internal static int UnlockablePrice(UnlockableItem unlockable, int unlockableId)
        {
            int best = -1;
            void Take(TerminalNode n)
            {
                if (n == null) return;
                int price = Math.Max(0, n.itemCost);
                best = best < 0 ? price : Math.Min(best, price);
            }
            Take(unlockable?.shopSelectionNode);
            foreach (var n in Nodes())
                if (n != null && n.shipUnlockableID == unlockableId && n.buyUnlockable) Take(n);
            return best;
        }

        /// <summary>Price of a vehicle: its catalogue worth and every store node selling that slot.</summary>
        internal static int VehicleBasePrice(Terminal term, int vehicleId)
        {
            int price = term.buyableVehicles[vehicleId].creditsWorth;
            foreach (var n in Nodes())
                if (n != null && n.buyVehicleIndex == vehicleId)
                    price = Math.Min(price, Math.Max(0, n.itemCost));
            return Math.Max(0, price);
        }

        /// <summary>Lowest price among the store nodes with buyItemIndex == -7. Returns -1 when there are none.</summary>
        internal static int BundlePrice()
        {
            int best = -1;
            foreach (var n in Nodes())
                if (n != null && n.buyItemIndex == -7)
                    best = best < 0 ? Math.Max(0, n.itemCost) : Math.Min(best, Math.Max(0, n.itemCost));
            return best;
        }

        /// <summary>Sale percentage for one row (<see cref="Terminal.itemSalesPercentages"/>).
        /// Returns 100 when there is no sale table. An index outside the table reads as the lowest
        /// percentage in it.</summary>
        internal static int SalePercent(Terminal term, int index)
        {
            if (term.itemSalesPercentages == null || term.itemSalesPercentages.Length == 0)
                return 100;
            if (index >= 0 && index < term.itemSalesPercentages.Length)
                return Mathf.Clamp(term.itemSalesPercentages[index], 0, 100);
            return Mathf.Clamp(term.itemSalesPercentages.Min(), 0, 100);
        }

        /// <summary>Resets per-game state on disconnect.</summary>
        internal static void Reset()
        {
            _leverPulledAt.Clear();
            _anyLeverPullAt = float.NegativeInfinity;
            _rate.Clear();
            _banned.Clear();
            ItemFirewall.Reset();
            Strikes.Reset();
        }

        /// <summary>Types whose RPC handlers are instrumented for sender attribution.</summary>
        private static readonly Type[] WatchedTypes =
        {
            typeof(StartOfRound), typeof(StartMatchLever), typeof(Terminal), typeof(HUDManager),
            typeof(ShipBuildModeManager), typeof(DepositItemsDesk), typeof(PlayerControllerB),
            typeof(BeltBagItem),
        };

        /// <summary>Per sender: realtime of the last lever-pull RPC they sent.</summary>
        private static readonly Dictionary<ulong, float> _leverPulledAt = new Dictionary<ulong, float>();

        /// <summary>Realtime of the last lever pull seen from anyone, the host included.</summary>
        private static float _anyLeverPullAt = float.NegativeInfinity;

        /// <summary>Per (sender, action): recent call times for the rate limiter.</summary>
        private static readonly Dictionary<(ulong, string), Queue<float>> _rate = new Dictionary<(ulong, string), Queue<float>>();

        /// <summary>Senders already auto-banned this session.</summary>
        private static readonly HashSet<ulong> _banned = new HashSet<ulong>();
    }

    // ---------------------------------------------------------------------------------
    // PlayLeverPullEffectsServerRpc  -- records who pulled the lever and when
    // ---------------------------------------------------------------------------------
    internal static class LeverEffectsGuard
    {
        internal static void Prefix(bool leverPulled)
        {
            try
            {
                bool remote = RpcFirewall.Remote(out ulong sender, out var _);
                if (!leverPulled) return;
                RpcFirewall.NoteAnyLeverPull();
                if (remote) RpcFirewall.NoteLeverPull(sender);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[LeverEffectsGuard] {e}"); }
        }
    }

    // ---------------------------------------------------------------------------------
    // StartGameServerRpc  -- starting the round
    // ---------------------------------------------------------------------------------
    internal static class StartGameGuard
    {
        internal static bool Prefix(StartOfRound __instance)
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB player)) return true;

                if (!RpcFirewall.PulledLeverRecently(sender))
                {
                    bool nobodyPulled = !RpcFirewall.AnyLeverPullRecently();

                    if (nobodyPulled && player != null && !player.isPlayerDead && ModConfig.BanLeverlessStart.Value)
                        RpcFirewall.Forged(sender, player, "StartGameServerRpc", "nobody pulled the lever (landing request out of nowhere)");
                    else
                        RpcFirewall.Refuse(sender, player, "StartGameServerRpc",
                            nobodyPulled
                                ? "nobody pulled the lever" + (player == null ? " (sender not registered yet)" : player.isPlayerDead ? " (sender is dead)" : " (BanLeverlessStart off)")
                                : "this player did not pull the lever (another player did)");
                    Cancel();
                    return false;
                }

                string why = player == null ? "sender is not a registered player yet"
                    : player.isPlayerDead ? "sender is dead"
                    : !RpcFirewall.InShip(player) ? "sender is not in the ship"
                    : RpcFirewall.LeverDist(player) > ModConfig.LeverRange.Value ? "sender is not at the lever"
                    : !__instance.inShipPhase ? "ship is not in orbit"
                    : null;
                if (why == null)
                {
                    if (ModConfig.FirewallLogAllowed.Value) Plugin.Logger.LogInfo($"[RpcFirewall] allowed StartGameServerRpc from {RpcFirewall.Who(sender, player)}");
                    return true; // a real pull by a registered, living player in the ship
                }
                RpcFirewall.Refuse(sender, player, "StartGameServerRpc", why);
                Cancel();
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[StartGameGuard] {e}"); return true; }
        }

        /// <summary>A refused start puts the lever back on the clients.</summary>
        private static void Cancel()
        {
            try { UnityEngine.Object.FindObjectOfType<StartMatchLever>()?.CancelStartGameClientRpc(); }
            catch (Exception e) { Plugin.Logger.LogWarning($"[StartGameGuard] lever resync failed: {e.Message}"); }
        }
    }

    // ---------------------------------------------------------------
    // EndGameServerRpc  -- sending the ship back into orbit
    // ---------------------------------------------------------------
    internal static class EndGameGuard
    {
        internal static bool Prefix(int playerClientId)
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB player)) return true;
                if (player == null) { RpcFirewall.Refuse(sender, null, "EndGameServerRpc", "sender is not a registered player yet"); return false; }
                if (playerClientId != (int)player.playerClientId)
                {
                    RpcFirewall.Forged(sender, player, "EndGameServerRpc", $"claimed player #{playerClientId}, sender is #{player.playerClientId}");
                    return false;
                }
                if (!player.isPlayerDead && RpcFirewall.LeverDist(player) > ModConfig.LeverRange.Value)
                {
                    RpcFirewall.Refuse(sender, player, "EndGameServerRpc", "sender is alive and not at the lever");
                    return false;
                }
                return true;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[EndGameGuard] {e}"); return true; }
        }
    }

    // -----------------------------------------------------------------
    // PlayerLoadedServerRpc  -- a client may only report itself as loaded
    // -----------------------------------------------------------------
    internal static class PlayerLoadedGuard
    {
        internal static bool Prefix(ulong clientId)
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB player)) return true;
                if (clientId == sender || (player != null && clientId == player.actualClientId)) return true;
                RpcFirewall.Forged(sender, player, "PlayerLoadedServerRpc", $"reported client {clientId} as loaded");
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[PlayerLoadedGuard] {e}"); return true; }
        }
    }

    // --------------------------------------------------------------------------------
    // The game's debug RPCs
    // --------------------------------------------------------------------------------
    internal static class DebugRpcGuard
    {
        internal static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            => new System.Reflection.MethodBase[] { AccessTools.Method(typeof(StartOfRound), "Debug_EnableTestRoomServerRpc"),
                       AccessTools.Method(typeof(StartOfRound), "Debug_ToggleAllowDeathServerRpc"),
                       AccessTools.Method(typeof(StartOfRound), "Debug_ReviveAllPlayersServerRpc") }.Where(m => m != null);

        internal static bool Prefix(System.Reflection.MethodBase __originalMethod)
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB player)) return true;
                RpcFirewall.Forged(sender, player, __originalMethod.Name, "debug RPC sent by a client");
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[DebugRpcGuard] {e}"); return true; }
        }
    }

    // -------------------------------------------------------------------
    // BuyShipUnlockableServerRpc  -- buying ship unlockables
    // -------------------------------------------------------------------
    internal static class UnlockableGuard
    {
        internal static bool Prefix(StartOfRound __instance, int unlockableID, int newGroupCreditsAmount)
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB player)) return true;
                var term = UnityEngine.Object.FindObjectOfType<Terminal>();
                var list = __instance.unlockablesList?.unlockables;
                if (term == null || list == null) return true;

                string why = null;
                if (player == null) why = "sender is not a registered player yet";
                else if (RpcFirewall.OverRate(sender, "unlockable", 4, 5f)) why = "too many purchases (rate limit 4 / 5 s)";
                else if (unlockableID < 0 || unlockableID >= list.Count) why = $"no unlockable #{unlockableID}";
                else
                {
                    var unlockable = list[unlockableID];
                    int price = RpcFirewall.UnlockablePrice(unlockable, unlockableID);

                    if (unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked) why = unlockable.unlockableName + " is already owned";
                    else if (newGroupCreditsAmount > term.groupCredits - Math.Max(0, price))
                        why = $"{unlockable.unlockableName} costs {price}, but credits would go {term.groupCredits} -> {newGroupCreditsAmount}";
                    else if (RpcFirewall.TerminalDist(player, term) > ModConfig.TerminalRange.Value)
                        why = "sender is not at the terminal";
                    else if (price < 0)
                        Plugin.Logger.LogWarning($"[RpcFirewall] {RpcFirewall.Who(sender, player)} bought {unlockable.unlockableName}, which no store node sells (allowed, credits not rising).");
                    else if (!unlockable.alwaysInStock && term.ShipDecorSelection != null && !term.ShipDecorSelection.Exists(n => n != null && n.shipUnlockableID == unlockableID))
                        Plugin.Logger.LogWarning($"[RpcFirewall] {RpcFirewall.Who(sender, player)} bought {unlockable.unlockableName}, which isn't in today's decor rotation (allowed).");
                }

                if (why == null)
                {
                    if (ModConfig.FirewallLogAllowed.Value) Plugin.Logger.LogInfo($"[RpcFirewall] allowed {nameof(StartOfRound.BuyShipUnlockableServerRpc)} #{unlockableID} from {RpcFirewall.Who(sender, player)}");
                    return true;
                }
                RpcFirewall.Refuse(sender, player, nameof(StartOfRound.BuyShipUnlockableServerRpc), why);
                // Tell the clients the purchase failed. Credits are unchanged, so the broadcast is a harmless sync.
                RpcFirewall.ToSendStage(__instance);
                __instance.BuyShipUnlockableClientRpc(term.groupCredits, -1);
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[UnlockableGuard] {e}"); return true; }
        }
    }

    // --------------------------------------------------------------------------------------
    // ReturnUnlockableFromStorageServerRpc  -- taking a stored item back out of storage
    // --------------------------------------------------------------------------------------
    internal static class StorageReturnGuard
    {
        internal static bool Prefix(StartOfRound __instance, int unlockableID)
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB player)) return true;
                var list = __instance.unlockablesList?.unlockables;
                if (list == null) return true;
                string why = player == null ? "sender is not a registered player yet"
                    : RpcFirewall.OverRate(sender, "storage", 6, 5f) ? "rate limit 6 / 5 s"
                    : unlockableID < 0 || unlockableID >= list.Count ? $"no unlockable #{unlockableID}"
                    : !list[unlockableID].inStorage ? list[unlockableID].unlockableName + " is not in storage"
                    : RpcFirewall.TerminalDist(player, UnityEngine.Object.FindObjectOfType<Terminal>()) > ModConfig.TerminalRange.Value ? "sender is not at the terminal"
                    : null;
                if (why == null) return true;
                RpcFirewall.Refuse(sender, player, nameof(StartOfRound.ReturnUnlockableFromStorageServerRpc), why);
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[StorageReturnGuard] {e}"); return true; }
        }
    }
}
