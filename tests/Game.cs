// The tests' host: starts the real plug-in once per run, as BepInEx does, collects its log, runs
// frames and switches modules through their config entries. Each test begins with a new scene.
using System;
using System.Collections.Generic;
using System.IO;
using Automatics;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Automatics.Tests
{
    internal static class Game
    {
        /// <summary>
        /// Every event goes to both the per-scene Log and RunLog.
        /// </summary>
        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                Log.Add(eventArgs.ToString());
                RunLog.Add(eventArgs.ToString());
            }
        }

        /// <summary>
        /// NewScene clears this, so it holds only what was logged since the current test's scene
        /// began.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>Everything logged since the plug-in started, across scenes.</summary>
        public static readonly List<string> RunLog = new List<string>();

        /// <summary>What the plug-in logged while it started.</summary>
        public static List<string> StartLog { get; private set; }

        private static UnityPlugin _plugin;

        public static UnityPlugin Plugin
        {
            get
            {
                if (_plugin == null)
                {
                    // A config folder new to this run, so the plug-in starts from its default
                    // settings and never reads a file left by an earlier run.
                    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "automatics-tests-" + Guid.NewGuid().ToString("N"));
                    // Added before the plug-in loads, so the messages it logs while starting are
                    // caught.
                    BepInEx.Logging.Logger.Listeners.Add(new Listener());
                    _plugin = Chainloader.LoadPlugin<UnityPlugin>();
                    // One frame, so the plug-in's Start runs before the log is copied.
                    EngineLoop.RunFrame();
                    // This is a copy, because NewScene later clears Log.
                    StartLog = new List<string>(Log);
                }
                return _plugin;
            }
        }

        /// <summary>Starts the plug-in if it is not running yet, then clears the scene and the log.</summary>
        public static void NewScene()
        {
            // The plug-in must be loaded before the reset. Otherwise its first-time start would
            // run inside a test's scene.
            _ = Plugin;
            EngineLoop.Reset();
            // This is cleared after the reset, so whatever is logged while the previous scene is
            // torn down stays out of the new test's Log.
            Log.Clear();
        }

        /// <summary>
        /// The cast throws if T is not the type the setting was bound with.
        /// </summary>
        public static ConfigEntry<T> Setting<T>(string section, string key)
            => (ConfigEntry<T>)Plugin.Config[new ConfigDefinition(section, key)];

        /// <summary>Switches a module through its "module" setting and lets the registry carry it out.</summary>
        public static void Switch(string section, bool enabled)
        {
            Setting<AutomaticsModule>(section, "module").Value = enabled ? AutomaticsModule.Enabled : AutomaticsModule.Disabled;
            // Callers check the module's state right after this returns, so these frames must be
            // enough for the registry to carry out the switch.
            Frames(2);
        }

        public static void Frames(int count = 1)
        {
            for (var i = 0; i < count; i++)
                EngineLoop.RunFrame();
        }
    }
}
