/*
 * Tracks per-offender, per-category state for guard refusals in two static collections that last
 * until Reset clears them. Offense finds the offender's State by a key built from the category and
 * the best id known. It ignores calls inside the burst window and spends the first counted call on
 * a private warning. After that it counts strikes until the limit hands the call to
 * RpcFirewall.Forged. WarnOnce uses its own set, separate from the Offense state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using SimpleSell.Core;
using UnityEngine;

namespace SimpleSell.Features;

/// <summary>
/// Escalating response to repeated guard refusals, per offender and category:
/// the first refusal is warned about privately, later ones count as strikes
/// with a private notice, and reaching the limit is treated as a forged call.
/// Calls within a second of the last counted one are the same burst and earn
/// no new strike.
/// </summary>
internal static class Strikes
{
    /// <summary>Burst window: calls inside it don't earn a new strike.</summary>
    internal const float Burst = 1f;

    private static readonly Dictionary<string, State> _states = new Dictionary<string, State>();

    /// <summary>Private lines sent once per offender, not per blocked attempt.</summary>
    private static readonly HashSet<string> _warnedOnce = new HashSet<string>();
    internal static void Reset()
    {
        _states.Clear();
        _warnedOnce.Clear();
    }

    /// <summary>
    /// The offender's SteamId when one is known (verified first, else the
    /// reported one), else the netcode client id.
    /// </summary>
    private static string Key(string category, ulong sender, PlayerControllerB player)
    {
        // The key prefers the transport-verified id, then the player's reported SteamId, then the
        // client id. A player who reconnects under the same SteamId therefore keeps the same
        // count.
        ulong id = TrueSteamId.For(sender);
        if (id == 0 && player != null)
        {
            id = player.playerSteamId;
        }
        return id != 0 ? $"{category}:steam{id}" : $"{category}:client{sender}";
    }
    internal static void Offense(ulong sender, PlayerControllerB player, string category,
                                 string rpc, string why, string warning, int limit)
    {
        var key = Key(category, sender, player);
        if (!_states.TryGetValue(key, out var state))
        {
            _states[key] = state = new State();
        }

        float now = Time.realtimeSinceStartup;
        // BurstStart moves only on counted calls, so the window runs from the last counted call.
        // Calls every 0.9 s from t=0 count at 0, 1.8, 3.6 and so on. Because the initial value is
        // negative infinity, the first call always counts.
        if (now - state.BurstStart < Burst)
        {
            RpcFirewall.Refuse(sender, player, rpc, why + " (same burst)");
            return;
        }
        state.BurstStart = now;

        if (!state.Warned)
        {
            state.Warned = true;
            RpcFirewall.Refuse(sender, player, rpc, why + " (first offense: warned privately)");
            Whisper.To(sender, warning);
            return;
        }

        // The warning call adds no strike. Example with limit 3: call 1 warns, calls 2 and 3 are
        // strikes 1 and 2, and call 4 reaches 3 and goes to Forged, as does every later call. A
        // limit of 0 or less never escalates.
        state.Count++;
        if (limit > 0 && state.Count >= limit)
        {
            RpcFirewall.Forged(sender, player, rpc, $"{why} (attempt {state.Count} after a warning)");
        }
        else
        {
            RpcFirewall.Refuse(sender, player, rpc,
                $"{why} (strike {state.Count}" + (limit > 0 ? $"/{limit})" : ")"));
            Whisper.To(sender,
                limit > 0
                    ? $"Still blocked ({state.Count}/{limit}). At {limit} you'll be banned from this lobby."
                    : "Still blocked: vanilla rules are enforced in this lobby.");
        }
    }

    /// <summary>A named, private nudge the first time a category acts up - once per offender, not per attempt.</summary>
    internal static void WarnOnce(ulong sender, PlayerControllerB player, string category, string text)
    {
        if (_warnedOnce.Add(Key(category, sender, player)))
        {
            Whisper.To(sender, text);
        }
    }

    private sealed class State
    {
        public bool Warned;
        public int Count;
        public float BurstStart = float.NegativeInfinity;
    }
}
