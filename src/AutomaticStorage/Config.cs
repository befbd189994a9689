/*
 * Binds the storage module's settings into the automatic_storage section: the module toggle, which
 * starts disabled and gets a translated name and description, and the slot lock key, which
 * defaults to Left Alt. Module.BindConfig runs Initialize, which must happen before SlotLockKey or
 * ModuleEntry is read.
 */
using Automatics.ModUtils;
using BepInEx.Configuration;
using UnityEngine;

namespace Automatics.AutomaticStorage
{
    /// <summary>
    /// The storage module's configuration section.
    /// </summary>
    internal static class Config
    {
        private const string Section = "automatic_storage";

        private static ConfigEntry<AutomaticsModule> _module;
        private static ConfigEntry<KeyboardShortcut> _slotLockKey;

        public static ConfigEntry<AutomaticsModule> ModuleEntry => _module;

        public static KeyboardShortcut SlotLockKey => _slotLockKey.Value;

        public static void Initialize()
        {
            var configuration = global::Automatics.Config.Instance;

            configuration.ChangeSection(Section, 4096);

            _module = configuration.Bind("module", AutomaticsModule.Disabled, null, x =>
            {
                x.DispName = L10N.Translate("@config_common_disable_module_runtime_name");
                x.Description = L10N.Translate("@config_common_disable_module_runtime_description");
            });
            _slotLockKey = configuration.Bind("slot_lock_key", new KeyboardShortcut(KeyCode.LeftAlt));
        }
    }
}
