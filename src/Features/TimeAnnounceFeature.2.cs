using SimpleSell.Core;

namespace SimpleSell.Features
{
    internal static class TimeAnnounceFeature
    {
        internal static bool Enabled { get; private set; }
        internal static bool Broadcast { get; private set; }

        /// <summary>
        /// Each mode takes a one-letter or full token; anything else only prints usage and leaves
        /// state unchanged.
        /// </summary>
        internal static void Handle(string token)
        {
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
                    // Turning off also clears broadcast, so a later enable always sets it anew.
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
            ChatUtil.SendRaw($"<color=#6fb7ff>{TimeUtil.FormatGameTime()}</color>", broadcast: Broadcast);
        }
    }
}
