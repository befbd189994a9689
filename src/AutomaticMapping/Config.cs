/*
 * Binds the automatic mapping settings into their own section of the shared configuration and
 * exposes each one as a static property. Initialize must run before any property is read, because
 * the entry fields stay null until they are bound. Each property reads its entry's Value on every
 * access, so a changed setting applies on the next read. ModuleEntry and
 * MapFilterHiddenCategoriesEntry hand out the entries themselves, for callers that need more than
 * the current value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// The mapping module's configuration section.
    /// </summary>
    internal static class Config
    {
        private const string Section = "automatic_mapping";

        private static ConfigEntry<AutomaticsModule> _module;
        private static ConfigEntry<bool> _enableMapEnhancements;
        private static ConfigEntry<KeyboardShortcut> _pinObjectKey;
        private static ConfigEntry<int> _pinObjectRange;
        private static ConfigEntry<int> _dynamicObjectMappingRange;
        private static ConfigEntry<int> _staticObjectMappingRange;
        private static ConfigEntry<int> _floraPinMergeRange;
        private static ConfigEntry<StringList> _mapFilterHiddenCategories;
        private static ConfigEntry<Color> _navigationGuideColor;
        private static ConfigEntry<KeyboardShortcut> _navigationKey;

        public static ConfigEntry<AutomaticsModule> ModuleEntry => _module;

        public static bool EnableMapEnhancements => _enableMapEnhancements.Value;
        public static KeyboardShortcut PinObjectKey => _pinObjectKey.Value;
        public static int PinObjectRange => _pinObjectRange.Value;
        public static int DynamicObjectMappingRange => _dynamicObjectMappingRange.Value;
        public static int StaticObjectMappingRange => _staticObjectMappingRange.Value;
        public static int FloraPinMergeRange => _floraPinMergeRange.Value;
        public static StringList MapFilterHiddenCategories => _mapFilterHiddenCategories.Value;
        public static ConfigEntry<StringList> MapFilterHiddenCategoriesEntry => _mapFilterHiddenCategories;
        public static Color NavigationGuideColor => _navigationGuideColor.Value;
        public static KeyboardShortcut NavigationKey => _navigationKey.Value;

        public static bool IsMapCategoryHidden(PinCategory category)
        {
            // Categories are matched by their enum name, so PinCategory.Flora is hidden when the
            // list holds "Flora"; renaming a member stops stored lists from matching it.
            return MapFilterHiddenCategories.Contains(category.ToString());
        }

        public static void Initialize()
        {
            var configuration = global::Automatics.Config.Instance;

            // Every Bind after this call lands in the automatic_mapping section, so this call has
            // to come first.
            configuration.ChangeSection(Section, 4096);

            // The module starts disabled, and its shown name and description are translated once,
            // at binding.
            _module = configuration.Bind("module", AutomaticsModule.Disabled, null, x =>
            {
                x.DispName = L10N.Translate("@config_common_disable_module_runtime_name");
                x.Description = L10N.Translate("@config_common_disable_module_runtime_description");
            });
            _enableMapEnhancements = configuration.Bind("enable_map_enhancements", true);
            _pinObjectKey = configuration.Bind("pin_object_key", new KeyboardShortcut(KeyCode.P, KeyCode.LeftControl));
            _pinObjectRange = configuration.Bind("pin_object_range", 50, (1, 100));
            _dynamicObjectMappingRange = configuration.Bind("dynamic_object_mapping_range", 64, (0, 256));
            _staticObjectMappingRange = configuration.Bind("static_object_mapping_range", 64, (0, 256));
            // FloraNetwork.Join reads this as a distance in world units: with the default 8, two
            // plants of one kind 7.5 apart join one network, and 8.5 apart they stay in separate
            // ones.
            _floraPinMergeRange = configuration.Bind("flora_pin_merge_range", 8, (0, 32));
            // The default empty list hides no category.
            _mapFilterHiddenCategories = configuration.Bind("map_filter_hidden_categories", new StringList());
            _navigationGuideColor = configuration.Bind("navigation_guide_color", new Color(1f, 0.6f, 0.2f));
            // Navigation.OnMapClick only picks a target while this key is held.
            _navigationKey = configuration.Bind("navigation_key", new KeyboardShortcut(KeyCode.LeftAlt));
        }
    }
}
