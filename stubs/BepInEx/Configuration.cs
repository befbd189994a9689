// Stand-in for BepInEx.Configuration: a config file of sections and keys that keeps each bound
// setting's value, writes them to its .cfg file and reads them back from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// A null description becomes "" in this stub, unlike BepInEx, which throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// This stub does not check that the acceptable values' type matches the setting type,
        /// unlike BepInEx, which throws ArgumentException on a mismatch.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value))
                    return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(definition, entry);
            if (_orphaned.Remove(definition, out var saved))
                entry.SetSerializedValue(saved);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>
        /// Unlike BepInEx, which raises ConfigReloaded after reading, this stub raises no event.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0)
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                    continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry))
                    entry.SetSerializedValue(value);
                else
                    _orphaned[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var definitions = _entries.Keys.Concat(_orphaned.Keys);
            foreach (var section in definitions.Select(x => x.Section).Distinct().OrderBy(x => x, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var definition in definitions.Where(x => x.Section == section))
                {
                    if (_entries.TryGetValue(definition, out var entry))
                    {
                        // This stub writes a "## " line even for an empty description, which
                        // BepInEx skips. It also writes no "# Acceptable values:" list for enum
                        // settings, which BepInEx adds.
                        foreach (var line in entry.Description.Description.Split('\n'))
                            text.Append("## ").AppendLine(line);
                        text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null)
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        text.Append(definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                    }
                    else
                        text.Append(definition.Key).Append(" = ").AppendLine(_orphaned[definition]).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
                Save();
        }
    }

    public sealed class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => (string)o, ConvertToObject = (s, t) => s },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => o.ToString().ToLowerInvariant(), ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(int)] = new TypeConverter { ConvertToString = (o, t) => ((int)o).ToString(CultureInfo.InvariantCulture), ConvertToObject = (s, t) => int.Parse(s, CultureInfo.InvariantCulture) },
            [typeof(float)] = new TypeConverter { ConvertToString = (o, t) => ((float)o).ToString(CultureInfo.InvariantCulture), ConvertToObject = (s, t) => float.Parse(s, CultureInfo.InvariantCulture) },
            [typeof(KeyboardShortcut)] = new TypeConverter { ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s) },
            [typeof(Color)] = new TypeConverter { ConvertToString = (o, t) => ColorToHex((Color)o), ConvertToObject = (s, t) => HexToColor(s) },
        };

        /// <summary>
        /// This stub replaces an existing converter, unlike BepInEx, which keeps the first, logs a
        /// warning and returns false.
        /// </summary>
        public static void AddConverter(Type type, TypeConverter converter) => Converters[type] = converter;

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum)
                return value.ToString();
            return Converters.TryGetValue(valueType, out var converter)
                ? converter.ConvertToString(value, valueType)
                : throw new InvalidOperationException("No converter for " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum)
                return Enum.Parse(valueType, value, true);
            return Converters.TryGetValue(valueType, out var converter)
                ? converter.ConvertToObject(value, valueType)
                : throw new InvalidOperationException("No converter for " + valueType);
        }

        private static string ColorToHex(Color c)
            => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(x => Mathf.RoundToInt(Mathf.Clamp01(x) * 255f).ToString("X2")));

        private static Color HexToColor(string hex)
        {
            hex = hex.Trim().TrimStart('#');
            float Channel(int i) => i * 2 + 2 <= hex.Length ? int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new Color(Channel(0), Channel(1), Channel(2), Channel(3));
        }
    }

    public readonly struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>
        /// This stub only checks the listed modifiers. BepInEx also requires that no other modifier
        /// key is held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name throws here. SetSerializedValue then logs it and keeps the old
        /// value. BepInEx instead catches the error itself and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
        public override string ToString() => Serialize();
    }
}
