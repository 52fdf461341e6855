using System.Globalization;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// The UI language. Every caption is written in both languages at its call site, L(de, en)
/// picks the one for the configured language; "system" follows the Windows UI language.
/// </summary>
public static class Translations
{
    public static bool IsGerman { get; private set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";

    /// <summary>Raised after Configure changed the language; views rebuild their captions on it.</summary>
    public static event Action? LanguageChanged;

    public static string L(string de, string en) => IsGerman ? de : en;

    public static void Configure(string? language)
    {
        var german = language switch
        {
            "de" => true,
            "en" => false,
            _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
        };
        if (german == IsGerman) return;
        IsGerman = german;
        LanguageChanged?.Invoke();
    }
}
