// The start: reads lines from standard input. A line starting with '/' (or any text after
// "say ") is typed by the host into the chat; other lines are event words (see README). Leading
// "load" lines load companion plugins before the round starts, as the loader does (a later one is
// refused). A line that can't be done is reported and the run goes on. After each line three
// simulated seconds pass; chat lines appear on standard output.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string configDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "simplesell-host", "config");
            var host = GameHost.Start(configDir);
            bool started = false;
            void StartRound()
            {
                if (started) return;
                started = true;
                host.Round.Start();
                host.Advance(4f);
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (!line.StartsWith("load ")) StartRound();
                Console.WriteLine("> " + line);
                if (started && line.StartsWith("load "))
                {
                    Console.WriteLine("(too late: the loader loads companions before the round starts)");
                    continue;
                }
                try
                {
                    if (line.StartsWith("/")) host.Type(line);
                    else if (line.StartsWith("say ")) host.Type(line.Substring(4));
                    else if (!host.Event(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                        Console.WriteLine("(unknown event word: " + line + ")");
                }
                catch (Exception e)
                {
                    Console.WriteLine("(can't do that: " + e.Message + ")");
                }
                host.Advance(3f);
            }
            StartRound();
            return 0;
        }
    }
}
