/*
 * Handles the /sell chat command: exclusion management, a sell-all with an optional 15-second
 * confirmation step, selling to quota or a fixed amount, and otherwise selling by item name. The
 * pending confirmation is tracked in _sellAllConfirmDeadline against Time.realtimeSinceStartup,
 * set by a bare /sell all and cleared by /sell confirm. Every path returns true, so any /sell
 * input counts as handled.
 */
using System.Linq;
using SimpleSell.Core;
using UnityEngine;

namespace SimpleSell.Commands;

internal static class SellCommands
{
    /// <summary>
    /// Realtime moment until which /sell confirm is accepted; 0 means nothing is pending.
    /// </summary>
    private static float _sellAllConfirmDeadline;

    internal static bool Handle(string[] parts)
    {
        if (parts.Length < 2)
        {
            ChatUtil.Send(
                "Usage: /sell <amount|quota|all|exclude|include|exclusions|<item name> [count|all]>");
            return true;
        }

        var sub = parts[1].ToLowerInvariant();
        switch (sub)
        {
            case "exclude" or "include":
                // When replies are broadcast, adding or removing exclusions is refused as
                // host-only.
                if (ChatUtil.BroadcastReplies) { ChatUtil.Send("Exclusion management is host-only."); return true; }
                if (sub == "exclude") HandleExclude(ItemNameResolver.JoinName(parts, 2));
                else HandleInclude(ItemNameResolver.JoinName(parts, 2));
                return true;
            case "exclusions" or "excluded":
                HandleListExclusions();
                return true;
            case "confirm":
                // Accepted only up to the deadline, so a confirm 16s after /sell all is refused.
                if (!(Time.realtimeSinceStartup <= _sellAllConfirmDeadline))
                {
                    ChatUtil.Send("Nothing to confirm — /sell all first.");
                    return true;
                }
                // Cleared before selling, so a second /sell confirm cannot run the sale again.
                _sellAllConfirmDeadline = 0f;
                SellService.Execute(SellService.Mode.All, 0);
                return true;
        }

        if (sub is "quota" or "q")
        { SellService.Execute(SellService.Mode.Quota, 0); return true; }
        if (sub is "all" or "a")
        {
            // Only a bare "/sell all" takes this path; "/sell all x" falls through and is sold by
            // the name "all x".
            if (parts.Length == 2)
            {
                if (ModConfig.ConfirmSellAll.Value)
                {
                    // The preview counts ship and cruiser items at raw value with exclusions
                    // ignored, which is why the message says "raw".
                    var all = ScrapScanner.ScanAll(shipAndCruiserOnly: true, applyExclusions: false);
                    int value = all.Sum(x => x.Value);
                    _sellAllConfirmDeadline = Time.realtimeSinceStartup + 15f;
                    ChatUtil.Send($"Selling {all.Count} item(s) (~${value} raw) — /sell confirm within 15s.");
                    return true;
                }
                SellService.Execute(SellService.Mode.All, 0);
                return true;
            }
        }
        // Only a single positive integer is an amount; "/sell 0" or "/sell -5" fall through to
        // selling by name.
        if (parts.Length == 2 && int.TryParse(sub, out int amount) && amount > 0)
        { SellService.Execute(SellService.Mode.Amount, amount); return true; }

        // The name is every word after /sell, so "/sell gold bar 2" passes "gold bar 2" to
        // ExecuteByName.
        string name = string.Join(" ", parts, 1, parts.Length - 1);
        SellService.ExecuteByName(name);
        return true;
    }

    private static void HandleExclude(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /sell exclude <item name>"); return; }
        var resolved = ItemNameResolver.Resolve(name);
        switch (resolved.Kind)
        {
            case ItemNameResolver.ResultKind.Ok:
                if (ExclusionList.Add(resolved.Name)) ChatUtil.Send($"Excluded \"{resolved.Name}\" from selling.");
                else ChatUtil.Send($"\"{resolved.Name}\" is already excluded.");
                break;
            case ItemNameResolver.ResultKind.Ambiguous:
                ChatUtil.Send($"Ambiguous: {string.Join(", ", resolved.Candidates)}. Be more specific.");
                break;
            case ItemNameResolver.ResultKind.Unknown:
                // Unknown names are still stored, under the resolver's name, so the exclusion
                // applies once the item exists.
                ExclusionList.Add(resolved.Name);
                ChatUtil.Send($"No known item \"{name}\" — stored anyway (modded items may not be loaded yet).");
                break;
            default:
                ChatUtil.Send("Usage: /sell exclude <item name>");
                break;
        }
    }

    private static void HandleInclude(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) { ChatUtil.Send("Usage: /sell include <item name>"); return; }
        var resolved = ItemNameResolver.Resolve(name);
        string? target = resolved.Kind switch
        {
            ItemNameResolver.ResultKind.Ok => resolved.Name,
            ItemNameResolver.ResultKind.Unknown => resolved.Name,
            ItemNameResolver.ResultKind.Ambiguous => null,
            _ => null,
        };
        // Ambiguous input gets its own reply listing the candidates before the empty-target check.
        if (resolved.Kind == ItemNameResolver.ResultKind.Ambiguous)
        {
            ChatUtil.Send($"Ambiguous: {string.Join(", ", resolved.Candidates)}. Be more specific.");
            return;
        }
        if (string.IsNullOrEmpty(target)) { ChatUtil.Send("Usage: /sell include <item name>"); return; }
        if (ExclusionList.Remove(target)) ChatUtil.Send($"\"{target}\" removed from exclusions.");
        else ChatUtil.Send($"\"{target}\" was not excluded.");
    }

    private static void HandleListExclusions()
    {
        if (ExclusionList.Count == 0) { ChatUtil.Send("No items excluded."); return; }
        // Names are sorted so the list reads alphabetically.
        var sorted = ExclusionList.All.OrderBy(s => s).ToList();
        string body = string.Join(", ", sorted);
        // Long lists go out in chunks.
        ChatUtil.SendChunked($"Excluded from selling ({ExclusionList.Count}): {body}");
    }
}
