/*
 * Tests run the game through HostTest's Start and Say, then read the saved config text to check
 * what first start writes, what a later start reads back, and which help replies each topic gives.
 */
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace SimpleSell.Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void S1_AwakeBindsConfigAndValuesComeBackNextStart()
        {
            Assert.Contains("CommandPrefix = /", ConfigText);
            Assert.Contains("DayBriefing = false", ConfigText);
            Assert.Contains("Auto-merge ON", string.Join("\n", Say("/merge auto")));
            Assert.Contains("AutoMergeOnOrbit = true", ConfigText);

            // A second start must load the saved ON value, so toggling again reports OFF.
            Game = Start();
            Assert.Contains("Auto-merge OFF", string.Join("\n", Say("/merge auto")));
        }

        [Fact]
        public void S1_OldLobbyDeskSettingsAreCopiedOnceAndBriefingForcedOff()
        {
            // The old settings file is written before Start, so they are present when the game
            // first starts.
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "local.simplesell.cfg"),
                "[General]\nDayBriefing = true\n[Selling]\nDeskSettingsMoved = false\n[Lobby]\nDeskGuardRange = 20\nAutoReturnBeamedItems = false\n");
            Game = Start();
            string cfg = ConfigText;
            Assert.Contains("DeskGuardRange = 20", cfg);
            Assert.Contains("AutoReturnBeamedItems = false", cfg);
            Assert.Contains("DeskSettingsMoved = true", cfg);
            Assert.Contains("DayBriefing = false", cfg);
        }

        [Fact]
        public void C1_HelpTopics()
        {
            var sell = Say("/help sell");
            Assert.StartsWith("[chat] SimpleSell: Selling: /sell <amount|quota|all|item [n|all]>", sell[0]);
            Assert.Contains(sell, l => l.Contains("Buy (Company): /buy"));
            Assert.Contains("Usage: /organize", Say("/help organize")[0]);
            // A topic with no help page gets no plugin reply; only the echoed chat line comes
            // back.
            Assert.Equal(new[] { "[chat all] Host: /help weather" }, Say("/help weather"));
        }
    }
}
