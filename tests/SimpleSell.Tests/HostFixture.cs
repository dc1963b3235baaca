using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleSell.Tests
{
    /// <summary>Each test starts the plugin on a fresh scene with its own config folder.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "simplesell-tests", Guid.NewGuid().ToString("N"));
        protected GameHost Game;

        protected HostTest() { Game = Start(); }

        /// <summary>The start in a new process: no objects, chat lines, plugin entries, patches or plugin state
        /// left from an earlier start in this one (the config folder is set first: the join log follows it).</summary>
        protected GameHost Start()
        {
            EngineLoop.Reset();
            HUDManager.ChatLines.Clear();
            Chainloader.PluginInfos.Clear();
            new Harmony("tests.fixture").UnpatchAll("local.simplesell");
            Paths.ConfigPath = ConfigDir;
            ResetPluginState();
            return GameHost.Start(ConfigDir);
        }

        /// <summary>A new process: every static field of the plugin starts from its initializer again.</summary>
        private static void ResetPluginState()
        {
            foreach (System.Type t in typeof(SimpleSell.Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                if (t.TypeInitializer == null) continue;
                var rerun = new System.Reflection.Emit.DynamicMethod("rerun", null, System.Type.EmptyTypes, t.Module, true);
                var il = rerun.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Call, t.TypeInitializer); // reflection runs a type initializer only once
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                rerun.Invoke(null, null);
            }
        }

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
