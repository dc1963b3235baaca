using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleSell.Tests
{
    /// <summary>Each test starts the plugin on a fresh scene with its own config folder.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "simplesell-tests", Guid.NewGuid().ToString("N"));
        protected GameHost Game;

        protected HostTest() { Game = GameHost.Start(ConfigDir); }

        protected string ConfigText => File.ReadAllText(Path.Combine(ConfigDir, "local.simplesell.cfg"));

        /// <summary>The host types a line; returns the chat lines it produced, colour tags removed.</summary>
        protected string[] Say(string line, float seconds = 1f)
        {
            int from = HUDManager.ChatLines.Count;
            Game.Type(line);
            Game.Advance(seconds);
            return Game.ChatSince(from).Select(Plain).ToArray();
        }

        protected static string Plain(string line) => System.Text.RegularExpressions.Regex.Replace(line, "</?color[^>]*>", "");

        public void Dispose()
        {
            try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
        }
    }
}
