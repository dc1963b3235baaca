/*
 * Formats the in-game clock as "HH:MM", with a fixed label while in orbit and "00:00" when no
 * time-of-day instance exists.
 */
using UnityEngine;

namespace SimpleSell.Core
{
    internal static class TimeUtil
    {
        internal static string FormatGameTime()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.inShipPhase)
                return "— (in orbit)";

            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null)
                return "00:00";

            const int DayStartMinutes = 6 * 60;
            float normalized = Mathf.Clamp01(tod.normalizedTimeOfDay);
            float gameHours = normalized * tod.numberOfHours;
            // The day starts at 06:00; e.g. normalized 0.5 with 18 hours gives 540 + 360 = 900
            // minutes, so 15:00.
            int totalMinutes = DayStartMinutes + Mathf.FloorToInt(gameHours * 60f);
            // The modulo 24 wraps times past midnight.
            int hh = (totalMinutes / 60) % 24;
            int mm = totalMinutes % 60;
            return string.Format("{0:00}:{1:00}", hh, mm);
        }
    }
}
