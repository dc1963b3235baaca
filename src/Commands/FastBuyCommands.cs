using SimpleSell.Core;
using UnityEngine;

namespace SimpleSell.Commands;

/// <summary>
/// <c>/ss fastbuy on|off</c> (or bare <c>/fastbuy on</c>) — optional delivery of
/// paid store items to the ship floor, skipping the dropship. Host-only; the
/// setting is saved.
/// </summary>
internal static class FastBuyCommands
{
    internal static void Handle(string[] parts)
    {
        // Parsing comes first so a malformed command gets usage help rather than the host-only
        // refusal.
        if (!FastBuyLogic.TryParseCommand(parts, out var choice)) { ChatUtil.Send("Usage: /ss fastbuy on|off  or  /fastbuy on|off"); return; }
        if (!HostTyping()) { ChatUtil.Send("FastBuy is host-only."); return; }
        switch (choice)
        {
            case FastBuyLogic.SwitchParse.Status:
                ChatUtil.Send(Status());
                break;
            case FastBuyLogic.SwitchParse.On:
                // Assigning the config entry saves the setting, which is why Status reports it as
                // saved.
                ModConfig.FastBuy.Value = true;
                ChatUtil.Send("FastBuy ON — paid items bought in orbit or at the Company appear on the ship floor instead of the dropship. The cruiser still uses the dropship.");
                break;
            case FastBuyLogic.SwitchParse.Off:
                ModConfig.FastBuy.Value = false;
                ChatUtil.Send("FastBuy OFF — purchases use the delivery dropship.");
                break;
            // Unreachable for the three known results; kept as a fallback usage reply.
            default:
                ChatUtil.Send("Usage: /ss fastbuy on|off  or  /fastbuy on|off");
                break;
        }
    }

    private static string Status() => ModConfig.FastBuy.Value
        ? "FastBuy is ON (saved). Orbit and Company item purchases go to the ship floor. /ss fastbuy off to stop."
        : "FastBuy is OFF (saved). Purchases use the delivery dropship. /ss fastbuy on to put orbit and Company items on the ship floor.";

    // Only a command typed locally by the host counts; a relayed one has an invoker.
    private static bool HostTyping()
    {
        // A non-null invoker means another player's relayed command, which is refused even on the
        // host.
        if (ChatUtil.Invoker != null) return false;
        var net = Unity.Netcode.NetworkManager.Singleton;
        // With no network manager (no session) the local player is treated as host.
        return net == null || net.IsHost;
    }
}
