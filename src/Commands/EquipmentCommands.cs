/*
 * Routes /e subcommands for equipment anchor spots to OrganizeService, always against the
 * AnchorStore.Equipment store, and answers true on every path so the command counts as handled.
 */
using SimpleSell.Core;

namespace SimpleSell.Commands;

// /e: equipment anchor spots that `/organize equipment` gathers gear into.
internal static class EquipmentCommands
{
    internal static bool Handle(string[] parts)
    {
        // With no subcommand this is empty and falls to the default usage message.
        var sub = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
        switch (sub)
        {
            // The old organize subcommand only points users to /organize equipment.
            case "organize": case "o":
                ChatUtil.Send("Moved in Round 31: use /organize equipment [ship|cruiser|<item>] (or /o equipment).");
                return true;
            case "set":
                OrganizeService.SetAnchor(parts, AnchorStore.Equipment, allowDefaults: true, usage:
                    "Usage: put the item where you want it, then /e set <item name> [pile|stack]  (bare /e set = default gear spot, from the item you put down last)",
                    cmd: "/e set");
                return true;
            case "unset": case "clear": case "remove": case "delete": case "rm":
                // The item name is everything after the subcommand, joined back from the words at
                // index 2 on.
                OrganizeService.Unset(ItemNameResolver.JoinName(parts, 2), AnchorStore.Equipment);
                return true;
            case "spots": case "anchors": case "list":
                OrganizeService.ListAnchors(AnchorStore.Equipment, showDefaults: true, setHint: "/e set");
                return true;
            default:
                ChatUtil.Send("Usage: /e set [item] [pile|stack] | /e remove <item> (or delete) | /e anchors — organizing: /organize equipment");
                return true;
        }
    }
}
