global using Automatics.ModUtils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Automatics
{
    /// <summary>
    /// The plug-in BepInEx loads: it starts Automatics and pumps the module registry every frame.
    /// </summary>
    [BepInPlugin(ModId, ModName, ModVersion)]
    public sealed class UnityPlugin : BaseUnityPlugin
    {
        public const string ModId = "net.eidee.valheim.automatics";
        public const string ModName = "Automatics";
        public const string ModVersion = "1.5.0";

        private void Awake()
        {
            Automatics.Initialize(this, Logger);
        }

        private void Update()
        {
            ModuleRegistry.Pump();
        }
    }

    internal static class Automatics
    {
        public static ModUtils.Logger Logger { get; private set; }

        /// <summary>The plug-in's translations, as Automatics.L10N.</summary>
        internal sealed class L10N : ModUtils.L10N { }

        public static string ModLocation { get; private set; }

        /// <summary>
        /// A distinct Harmony id per module, so each module's patches can be told apart.
        /// </summary>
        public static string GetHarmonyId(string moduleName)
        {
            return $"{UnityPlugin.ModId}.{moduleName}";
        }

        internal static void Initialize(BaseUnityPlugin plugin, ManualLogSource logger)
        {
            ModLocation = Path.GetDirectoryName(typeof(Automatics).Assembly.Location);
            Logger = new ModUtils.Logger(logger);
            ModUtils.L10N.Load(Path.Combine(ModLocation, "Languages", "English.json"));
            Config.Initialize(plugin.Config);

            foreach (var method in Initializers())
                method.Invoke(null, Array.Empty<object>());

            HarmonyCapabilities.Probe();
            Logger.Info(HarmonyCapabilities.DescribeEnvironment());

            new Harmony(UnityPlugin.ModId).PatchAll(typeof(Hooks));
            ModuleRegistry.RequestInitialStates();
        }

        /// <summary>
        /// Every static method marked with AutomaticsInitializer, in ascending order.
        /// </summary>
        private static IOrderedEnumerable<MethodInfo> Initializers()
        {
            return AccessTools.GetTypesFromAssembly(typeof(Automatics).Assembly)
                .SelectMany(AccessTools.GetDeclaredMethods)
                .Where(x => x.IsStatic && x.IsDefined(typeof(AutomaticsInitializerAttribute), false))
                .OrderBy(x => x.GetCustomAttribute<AutomaticsInitializerAttribute>().Order);
        }
    }
}
