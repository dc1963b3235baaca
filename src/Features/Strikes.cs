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

    private static readonly Dictionary<string, State> _s = new Dictionary<string, State>();

    /// <summary>Private lines sent once per offender, not per blocked attempt.</summary>
    private static readonly HashSet<string> _warnedOnce = new HashSet<string>();
    internal static void Reset()
    {
        _s.Clear();
        _warnedOnce.Clear();
    }

    /// <summary>
    /// The offender's SteamId when one is known (verified first, else the
    /// reported one), else the netcode client id.
    /// </summary>
    private static string Key(string category, ulong sender, PlayerControllerB p)
    {
        ulong id = TrueSteamId.For(sender);
        if (id == 0 && p != null)
        {
            id = p.playerSteamId;
        }
        return id != 0 ? $"{category}:steam{id}" : $"{category}:client{sender}";
    }
    internal static void Offense(ulong sender, PlayerControllerB p, string category,
                                 string rpc, string why, string warning, int limit)
    {
        var key = Key(category, sender, p);
        if (!_s.TryGetValue(key, out var s))
        {
            _s[key] = s = new State();
        }

        float now = Time.realtimeSinceStartup;
        if (now - s.BurstStart < Burst)
        {
            RpcFirewall.Refuse(sender, p, rpc, why + " (same burst)");
            return;
        }
        s.BurstStart = now;

        if (!s.Warned)
        {
            s.Warned = true;
            RpcFirewall.Refuse(sender, p, rpc, why + " (first offense: warned privately)");
            Whisper.To(sender, warning);
            return;
        }

        s.Count++;
        if (limit > 0 && s.Count >= limit)
        {
            RpcFirewall.Forged(sender, p, rpc, $"{why} (attempt {s.Count} after a warning)");
        }
        else
        {
            RpcFirewall.Refuse(sender, p, rpc,
                $"{why} (strike {s.Count}" + (limit > 0 ? $"/{limit})" : ")"));
            Whisper.To(sender,
                limit > 0
                    ? $"Still blocked ({s.Count}/{limit}). At {limit} you'll be banned from this lobby."
                    : "Still blocked: vanilla rules are enforced in this lobby.");
        }
    }

    /// <summary>A named, private nudge the first time a category acts up - once per offender, not per attempt.</summary>
    internal static void WarnOnce(ulong sender, PlayerControllerB p, string category, string text)
    {
        if (_warnedOnce.Add(Key(category, sender, p)))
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
