using System;
using BepInEx.Configuration;

namespace Automatics
{
    /// <summary>
    /// The plug-in's config file. Each module binds its settings in its own section; display
    /// names and descriptions are translated from "@config_{section}_{key}_name" and
    /// "@config_{section}_{key}_description".
    /// </summary>
    internal sealed class Config
    {
        private readonly ConfigFile _config;
        private string _section = "general";

        private Config(ConfigFile config)
        {
            _config = config;
        }

        public static Config Instance { get; private set; }

        public static void Initialize(ConfigFile config)
        {
            Instance = new Config(config);
        }

        /// <summary>
        /// Sets the section the following settings are bound in. The order places the section in
        /// the settings window, which only ConfigurationManager draws.
        /// </summary>
        public void ChangeSection(string section, int order)
        {
            _section = section;
        }

        public ConfigEntry<T> Bind<T>(string key, T defaultValue, AcceptableValueBase acceptableValue = null,
            Action<ConfigurationManagerAttributes> initializer = null)
        {
            var attributes = new ConfigurationManagerAttributes
            {
                DispName = L10N.Translate($"@config_{_section}_{key}_name"),
                Description = L10N.Translate($"@config_{_section}_{key}_description"),
            };
            initializer?.Invoke(attributes);
            return _config.Bind(_section, key, defaultValue,
                new ConfigDescription(attributes.Description, acceptableValue, attributes));
        }

        public ConfigEntry<T> Bind<T>(string key, T defaultValue, (T, T) acceptableValue,
            Action<ConfigurationManagerAttributes> initializer = null) where T : IComparable
        {
            var (minValue, maxValue) = acceptableValue;
            return Bind(key, defaultValue, new AcceptableValueRange<T>(minValue, maxValue), initializer);
        }
    }
}
