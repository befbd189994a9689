using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace Automatics.ModUtils
{
    /// <summary>
    /// The plug-in's log, written through its BepInEx log source.
    /// </summary>
    internal sealed class Logger
    {
        private readonly ManualLogSource _source;

        public Logger(ManualLogSource source)
        {
            _source = source;
        }

        public void Debug(string message) => _source.LogDebug(message);
        public void Info(string message) => _source.LogInfo(message);
        public void Warning(string message) => _source.LogWarning(message);
        public void Error(string message) => _source.LogError(message);
    }

    /// <summary>
    /// Translation. A key "@x" is the plug-in's own text, looked up as "automatics_x" in its
    /// translations file; "$x" is the game's text. An untranslated key comes back as
    /// "automatics_x" or "x".
    /// </summary>
    internal class L10N
    {
        private const string Prefix = "automatics_";
        private static readonly Regex InternalName = new Regex(@"[@$][A-Za-z0-9_]+");
        private static Dictionary<string, string> _words = new Dictionary<string, string>();

        public static void Load(string path)
        {
            _words = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }

        public static bool IsInternalName(string name)
        {
            return !string.IsNullOrEmpty(name) && (name[0] == '@' || name[0] == '$');
        }

        public static string Translate(string key)
        {
            if (!IsInternalName(key)) return key;

            var word = key.Substring(1);
            if (key[0] == '@')
                return _words.TryGetValue(Prefix + word, out var text) ? text : Prefix + word;
            return Localization.instance != null && Localization.instance.TryTranslate(word, out var translated)
                ? translated
                : word;
        }

        public static string TranslateInternalName(string name)
        {
            return IsInternalName(name) ? Translate(name) : name;
        }

        /// <summary>Translates every "@x" and "$x" within a text.</summary>
        public static string Localize(string text)
        {
            return string.IsNullOrEmpty(text) ? text : InternalName.Replace(text, x => Translate(x.Value));
        }
    }

    /// <summary>
    /// How ConfigurationManager shows a setting; it reads these members by name.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public string Description;
    }
}
