/*
 * Handles the /time update token: it turns an hour-turn clock line on or off and chooses whether
 * it posts to everyone or only here. Turning it on posts one line at once, and OnHourChanged posts
 * later lines only while enabled.
 */
using SimpleSell.Core;

namespace SimpleSell.Features;

/// <summary>
/// /time update l|p|o: sets how the hour-turn time line posts. Independent of Scrap Update — this line
/// carries only the in-game time.
/// </summary>
internal static class TimeAnnounceFeature
{
    internal static bool Enabled { get; private set; }
    internal static bool Broadcast { get; private set; }

    internal static void Handle(string token)
    {
        // Matching is exact and case-sensitive, so "L" or a null token falls to the usage message
        // and leaves Enabled and Broadcast unchanged.
        switch (token)
        {
            case "l":
            case "live":
                Enabled = true;
                Broadcast = true;
                ChatUtil.Send("Time Update Enabled (Live)");
                PostTimeLine();
                break;
            case "p":
            case "private":
                Enabled = true;
                Broadcast = false;
                ChatUtil.Send("Time Update Enabled (Private)");
                PostTimeLine();
                break;
            case "o":
            case "off":
                Enabled = false;
                Broadcast = false;
                ChatUtil.Send("Time Update Disabled");
                break;
            default:
                ChatUtil.Send("Usage: /time update l (live) | p (private) | o (off)");
                break;
        }
    }

    internal static void OnHourChanged()
    {
        if (!Enabled) return;
        PostTimeLine();
    }

    private static void PostTimeLine()
    {
        ChatUtil.SendRaw($"<color=#6fb7ff>{TimeUtil.FormatGameTime()}</color>", Broadcast);
    }
}
