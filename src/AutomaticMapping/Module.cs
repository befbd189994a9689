/*
 * Registers a single instance as a module that can be switched on and off at runtime. Enable
 * stores the scope, applies the Minimap patches, subscribes four handlers through add/remove pairs
 * the scope can undo, and loads the object registry and the icons. Only then does it set Active,
 * and Running, which the patches and the player hook check, requires Active with no stop
 * requested. Disable clears Active first, then clears each part's state and refreshes pin
 * visibility. With the module no longer running, that refresh shows every marker again.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Automatics.Valheim;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// The automatic mapping module.
    /// </summary>
    internal sealed class Module : IAutomaticsModule
    {
        /// <summary>
        /// Whether the module is enabled.
        /// </summary>
        internal static bool Active;

        /// <summary>
        /// Whether the module has been asked to stop.
        /// </summary>
        internal static bool StopRequested;

        /// <summary>
        /// The single instance; the private constructor rules out any other.
        /// </summary>
        public static readonly Module Instance = new Module();

        /// <summary>
        /// Whether the mapping patches do anything.
        /// </summary>
        internal static bool Running => Active && !StopRequested;

        /// <summary>
        /// The scope of the current activation, which owns the components the module attaches.
        /// </summary>
        internal static ModuleScope Scope { get; private set; }

        private Module() { }

        public string Name => "automatic-mapping";
        public string ConfigSection => "automatic_mapping";
        public bool SupportsRuntimeToggle => true;
        public ConfigEntry<AutomaticsModule> ModuleToggle => Config.ModuleEntry;

        /// <summary>
        /// A stop request makes Running false but keeps Active, so the patches and the player hook
        /// stop without any cleanup running.
        /// </summary>
        public void SetStopRequested(bool value)
        {
            StopRequested = value;
        }

        public void BindConfig()
        {
            Config.Initialize();
        }

        /// <summary>
        /// Registers the mapping module with the module registry.
        /// </summary>
        [AutomaticsInitializerAttribute(20)]
        private static void Initialize()
        {
            ModuleRegistry.Register(Instance);
        }

        public void Enable(ModuleScope scope)
        {
            // Stored first, because StaticObjectMapping attaches its FloraNode components through
            // Module.Scope.
            Scope = scope;

            scope.PatchAll(typeof(Patches));
            // Each subscription passes its add and remove action, so the scope can detach the
            // handler again.
            scope.Subscribe<Action<Player, bool>>(
                h => Hooks.OnPlayerUpdate += h,
                h => Hooks.OnPlayerUpdate -= h,
                OnPlayerUpdate
            );
            scope.Subscribe<EventHandler>(
                h => Config.MapFilterHiddenCategoriesEntry.SettingChanged += h,
                h => Config.MapFilterHiddenCategoriesEntry.SettingChanged -= h,
                OnHiddenCategoriesChanged
            );
            scope.Subscribe<Action>(
                h => Localization.OnLanguageChange += h,
                h => Localization.OnLanguageChange -= h,
                MapFilter.OnLanguageChange
            );
            scope.Subscribe<Action<ValheimObject>>(
                h => ValheimObject.OnChanged += h,
                h => ValheimObject.OnChanged -= h,
                PinCategories.OnRegistryChanged
            );

            // The registry file is read from the mod's own folder.
            ValheimObject.Load(Path.Combine(Automatics.ModLocation, "ValheimObjects.json"));
            IconPack.Load();

            // Set last: once it is set, Running lets the patches and the player hook use
            // everything loaded above.
            Active = true;
        }

        public void Disable(ModuleScope scope)
        {
            // Cleared first, so the patches stop acting during the cleanup and Map.IsHidden stops
            // hiding pins.
            Active = false;

            MapFilter.Cleanup();
            PinTooltip.Cleanup();
            PinCategories.Cleanup();
            NavigationGuide.Dispose();
            Navigation.Cleanup();
            DynamicObjectMapping.Cleanup();
            StaticObjectMapping.Cleanup();
            // With the module no longer running, IsHidden returns false, so this shows every pin
            // marker again.
            Map.RefreshPins();
            Scope = null;
        }

        private static void OnPlayerUpdate(Player player, bool takeInput)
        {
            // Only the local player's updates drive the mapping; takeInput is passed on to
            // ObjectPinning.
            if (!Running || !player || player != Player.m_localPlayer)
                return;

            DynamicObjectMapping.Update(player);
            StaticObjectMapping.Update(player);
            ObjectPinning.OnPlayerUpdate(player, takeInput);
        }

        private static void OnHiddenCategoriesChanged(object sender, EventArgs args)
        {
            // The category filter is applied only while the module runs.
            if (Running)
                Map.RefreshPins();
        }
    }
}
