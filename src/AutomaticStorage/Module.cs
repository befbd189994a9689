using BepInEx.Configuration;

namespace Automatics.AutomaticStorage
{
    /// <summary>
    /// The automatic storage module.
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

        public static readonly Module Instance = new Module();

        /// <summary>
        /// Whether the storage patches do anything.
        /// </summary>
        internal static bool Running => Active && !StopRequested;

        private Module() { }

        public string Name => "automatic-storage";
        /// <summary>
        /// Same string as the Section constant in Config.
        /// </summary>
        public string ConfigSection => "automatic_storage";
        public bool SupportsRuntimeToggle => true;
        public ConfigEntry<AutomaticsModule> ModuleToggle => Config.ModuleEntry;

        public void SetStopRequested(bool value)
        {
            StopRequested = value;
        }

        public void BindConfig()
        {
            Config.Initialize();
        }

        /// <summary>
        /// Registers the storage module with the module registry.
        /// </summary>
        [AutomaticsInitializerAttribute(30)]
        private static void Initialize()
        {
            ModuleRegistry.Register(Instance);
        }

        public void Enable(ModuleScope scope)
        {
            // Patches go in before Active is set. Until then Running is false, so the server list
            // patch does nothing.
            scope.PatchAll(typeof(Patches));

            Active = true;
            // The server list may have woken while the module was off.
            SlotLocks.CaptureSprite();
        }

        public void Disable(ModuleScope scope)
        {
            // Cleared before the icons are hidden, so Running is already false while that happens.
            Active = false;
            SlotLocks.HideIcons();
        }
    }
}
