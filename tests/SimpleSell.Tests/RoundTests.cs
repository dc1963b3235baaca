/*
 * Walks the host through round events and checks the chat the plugin posts for /time, /overtime,
 * /briefing, tournament mode and the start-of-round notice. The events are start, landing, hours,
 * quota changes, tournament toggles, eggs and scrap spawns. Event and Wait count
 * HUDManager.ChatLines first, run the action, then advance simulated time. Each therefore returns
 * only the lines that appeared in that window, and the seconds argument decides whether delayed
 * lines are caught.
 */
using System.Linq;
using Xunit;

namespace SimpleSell.Tests
{
    public class RoundTests : HostTest
    {
        /// <summary>An event word from the console; returns the chat lines it produced, colour tags removed.</summary>
        private string[] Event(string line, float seconds = 1f) => Wait(seconds, () => Game.Event(line.Split(' ')));

        /// <summary>Lets simulated time pass (after the event, if any); returns the chat lines shown.</summary>
        private string[] Wait(float seconds, System.Action first = null)
        {
            int from = HUDManager.ChatLines.Count;
            // The action runs before time advances, so anything it schedules within the window is
            // returned.
            first?.Invoke();
            Game.Advance(seconds);
            return Game.ChatSince(from).Select(Plain).ToArray();
        }

        [Fact]
        public void S2_StartPostsTheSuiteAndLobbyLinesThreeSecondsLater()
        {
            int from = HUDManager.ChatLines.Count;
            // The notice is posted between 2.5 and 3.5 seconds after the round starts: nothing by
            // 2.5 s, both lines by 3.5 s.
            Game.Round.Start();
            Game.Advance(2.5f);
            Assert.Empty(Game.ChatSince(from));
            Game.Advance(1f);
            Assert.Equal(new[]
            {
                "[chat] SimpleSell: Simple Suite by LannoDor: 1/5 plugins loaded (missing: SimpleWeather, SimpleBlackBox, SimpleOptimize, SimpleLobby) — /help",
                "[chat] SimpleSell: SimpleLobby isn't installed: no bans, whitelist, lobby guard or firewall in this lobby.",
            }, Game.ChatSince(from).Select(Plain));
        }

        [Fact]
        public void C14_TimeAndTheHourlyTimeLine()
        {
            // In orbit there is no clock. Landing starts it at 06:00, and "hour 3" gives 09:00.
            Assert.Equal(new[] { "[chat] SimpleSell: Time: — (in orbit)" }, Say("/time"));
            Event("land experimentation");
            Assert.Equal(new[] { "[chat] SimpleSell: Time: 06:00" }, Say("/t"));
            // "l" (live) posts the hour lines to everyone; "o" turns them off, so "hour 4" posts
            // nothing.
            Assert.Equal(new[] { "[chat] SimpleSell: Time Update Enabled (Live)", "[chat all] 06:00" }, Say("/time update l"));
            Assert.Equal(new[] { "[chat all] 09:00" }, Event("hour 3"));
            Assert.Equal(new[] { "[chat] SimpleSell: Time Update Disabled" }, Say("/time update o"));
            Assert.Empty(Event("hour 4"));
        }

        [Fact]
        public void E1_HourLinesFireOncePerHourAndNotDuringATournament()
        {
            Game.Load("simplehq");
            Event("land experimentation");
            // These two commands give the two private lines at each hour: the ship-scrap line and
            // the plain time line.
            Say("/s u p");
            Say("/time update p");
            // "hour 5" is 06:00 + 5 = 11:00, and repeating the same hour posts nothing.
            Assert.Equal(new[] { "[chat] 11:00 — ship scrap: $208", "[chat] 11:00" }, Event("hour 5", 10f));
            Assert.Empty(Event("hour 5", 10f));
            Event("tournament on");
            // The hour passed in tournament mode is skipped. After it ends, "hour 7" (13:00) posts
            // again.
            Assert.Empty(Event("hour 6"));
            Assert.Empty(Event("tournament off"));
            Assert.Equal(new[] { "[chat] 13:00 — ship scrap: $208", "[chat] 13:00" }, Event("hour 7"));
        }

        [Fact]
        public void C15_OvertimeWithATarget()
        {
            // Quota met at 300 of 130 with 2 days left. The overshoot 170 pays 170 / 5 = 34 and
            // the days pay 2 × 15 = 30, for 64. For 200 the overshoot must pay 170, i.e. 850, so
            // 680 more.
            Event("quota 300 130 2");
            Assert.Equal(new[]
            {
                "[chat] SimpleSell: Overtime now $64: $34 from $170 overshoot + $30 (2 day(s) left). The overshoot divides evenly, nothing wasted.",
                "[chat] SimpleSell: For $200: sell $680 more. /sell 680",
            }, Say("/overtime 200"));
        }

        [Fact]
        public void C15_OvertimeBonusReverseTargetAndDaysCountedAtPayout()
        {
            // Short of the quota: no bonus yet, what selling everything on hand would pay.
            Event("quota 100 130 2");
            Assert.Equal(new[]
            {
                "[chat] SimpleSell: Quota $30 short — no bonus until it's met. Days pay $30 (2 x 15; 2 day(s) left).",
                "[chat] SimpleSell: Selling everything on hand ($208) clears it and pays ~$65.",
            }, Say("/ot 200"));
            // Over it: the overshoot's remainder, and the reverse target's branches.
            Event("quota 301 130 2");
            // An overshoot of 171 pays 34 with 1 left over, and 4 more reaches 175.
            Assert.EndsWith("$1 of the overshoot doesn't count yet: $4 more sold adds $1.", Say("/overtime")[0]);
            // A target of 20 is already covered by the 30 the days pay, a leading $ is accepted,
            // and 0 gets the usage line.
            Assert.Equal("[chat] SimpleSell: The days left already pay $30, so $20 needs no overshoot.", Say("/overtime 20")[1]);
            Assert.Equal("[chat] SimpleSell: Already there: $64 is at or above $60.", Say("/overtime $60")[1]);
            Assert.Equal("[chat] SimpleSell: Usage: /overtime <target bonus>, for example /overtime 1500", Say("/overtime 0")[1]);
            // On a moon with a clock, today is spent before the bonus is paid.
            Event("land experimentation");
            // On a moon only 1 of the 2 days counts, so the days pay 15.
            Assert.Contains("+ $15 (2 day(s) left now, counted as 1 because the day ends before the bonus is paid)", Say("/overtime")[0]);
            Event("orbit");
            // At the Company: its own day counts, and the rate raises the scrap needed.
            Event("land company 80");
            // At the Company both days count. (200 − 30) × 5 − 171 = 679 more, and 679 / 0.8 ≈ 849
            // of scrap.
            Assert.Equal("[chat] SimpleSell: For $200: sell $679 more (about $849 of scrap at today's 80% rate). /sell 679", Say("/overtime 200")[1]);
            // Past the deadline the days cost, and the bonus stops at zero.
            Event("quota 300 130 0");
            // With 0 days left the day costs 15: 34 − 15 = 19. An overshoot of 1 pays 0, and the
            // result stops at 0.
            Assert.StartsWith("[chat] SimpleSell: Overtime now $19: $34 from $170 overshoot - $15 (0 day(s) left now, counted as -1", Say("/overtime")[0]);
            Event("quota 131 130 0");
            Assert.StartsWith("[chat] SimpleSell: Overtime now $0: $0 from $1 overshoot - $15", Say("/overtime")[0]);
        }

        [Fact]
        public void C16_E2_BriefingWhenTheDoorsOpen()
        {
            // "l" makes the briefing live, shown to the whole crew.
            Assert.Equal(new[] { "[chat] SimpleSell: Day briefing: ON (live — whole crew sees it)." }, Say("/briefing l"));
            Assert.Empty(Event("land experimentation"));
            // The nest line comes two seconds after the eggs: 30 + 45 = 75.
            Assert.Equal(new[] { "[chat all] SimpleSell: Sapsucker nest: 2 eggs ($75)" }, Event("eggs 30 45", 2f));
            // The day briefing follows three seconds later, with the moon's scrap, hives and the
            // eggs already counted.
            Assert.Equal(new[] { "[chat all] SimpleSell: Today: Factory · 2 scrap ($128) · 1 hive ($60) · 2 eggs ($75)" }, Wait(3f));
            Event("orbit");
            // With the briefing off, landing posts nothing even after 8 seconds.
            Assert.Equal(new[] { "[chat] SimpleSell: Day briefing: OFF." }, Say("/b o"));
            Assert.Empty(Event("land experimentation", 8f));
        }

        [Fact]
        public void E2_BriefingCountsOnlyTheMoonsScrapAndEachNestOnce()
        {
            Say("/briefing p");
            // No time passes here, so the spawns below exist before the briefing is built.
            Event("land rend", 0f);
            var moon = Game.Moon.transform;
            // Only the hive counts: worthless scrap, non-scrap and items aboard the ship are
            // skipped, so hives go from 60 to 100 while scrap stays at 2 for $128.
            Game.SpawnScrap("Bee HIVE", 40, new UnityEngine.Vector3(5, 0, 30), moon);
            Game.SpawnScrap("Broken cup", 0, new UnityEngine.Vector3(6, 0, 30), moon);   // worthless
            Game.SpawnScrap("Flashlight", 15, new UnityEngine.Vector3(7, 0, 30), moon);  // not scrap
            Game.SpawnScrap("Toy robot", 70, new UnityEngine.Vector3(-8, 0, 0), Game.Round.elevatorTransform); // aboard
            Assert.Equal(new[] { "[chat] SimpleSell: Sapsucker nest: 1 egg ($20)" }, Event("eggs 20"));
            // The second egg joins the same nest, so no new nest line appears, but the briefing
            // counts it: 20 + 25 = 45.
            Assert.Empty(Event("eggs 25"));
            Assert.Equal(new[] { "[chat] SimpleSell: Today: Mansion · 2 scrap ($128) · 2 hives ($100) · 2 eggs ($45)" }, Wait(5f));
        }

        [Fact]
        public void C22_TournamentRefusesModCommandsButNotHelp()
        {
            Game.Load("simplehq");
            Say("/briefing l");
            Event("tournament on");
            const string refusal = "[chat] SimpleSell: Tournament mode: mod commands are off until the run ends.";
            // Time, overtime and sell commands all get the same refusal, while /help still
            // answers.
            Assert.Equal(new[] { refusal }, Say("/time"));
            Assert.Equal(new[] { refusal }, Say("/overtime 200"));
            Assert.Equal(new[] { refusal }, Say("/ss fastbuy on"));
            Assert.Equal(new[] { "[chat] SimpleSell: SimpleSell — /help sell" }, Say("/help"));
            // The briefing is suppressed in tournament mode even though it was switched on.
            Assert.Empty(Event("land experimentation", 8f));
        }
    }
}
