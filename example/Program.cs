// The stand-in host: does BepInEx's part (load the plug-in: construct, Awake) and the engine's
// (a frame: every behaviour's Update, then end-of-frame destruction), and prints the log.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

internal static class Program
{
    private sealed class ConsoleListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
    }

    private static void Main(string[] args)
    {
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());

        var plugin = Chainloader.LoadPlugin<Automatics.UnityPlugin>();
        for (var i = 0; i < 3; i++)
            EngineLoop.RunFrame();

        Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
    }
}
