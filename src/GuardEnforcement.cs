using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SimpleSell.Commands;
using SimpleSell.Core;
using SimpleSell.Features;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace SimpleSell
{
    // What happens to a non-whitelisted player the lobby guard flags as running modded
    // network traffic. The desk beam-block is independent of this setting.
    //   Warn — alert only (operator removes manually)
    //   Kick — auto-remove
    internal enum GuardEnforcement
    {
        /// <summary>
        /// Warn is the first member, so its underlying value is zero and it is the enum's default.
        /// </summary>
        Warn,
        /// <summary>
        /// Kick removes flagged players automatically, and whitelisted players are exempt from
        /// this.
        /// </summary>
        Kick
    }
}
