// Stand-in for Valheim's Localization: the game's words, looked up by "$word" tokens.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string text) => m_translations[key] = text;

    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word, out translated);

    // Every "$word" is replaced by its text, or by "[word]" when there is none.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        return Token.Replace(text, x => TryTranslate(x.Value.Substring(1), out var word) ? word : "[" + x.Value.Substring(1) + "]");
    }
}
