/*
 * Rules for genre text. IsMusicalGenre tells real genre names apart from the other tags a
 * community database carries (decades, years, countries, "seen live", "female vocalists", ...),
 * and TitleCaseIfLower capitalizes an all-lowercase genre label ("tech house" -> "Tech House").
 */
using System.Text.RegularExpressions;

namespace DJMusicTagger.App.Utilities;

public static class GenreText
{
    /// <summary>Decades and years such as "80s", "1980s", "90er", "2000".</summary>
    private static readonly Regex DecadeOrYear = new(@"^'?\d{2,4}\s*(?:s|er|ies)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Tags that describe the listener, the voice or the origin rather than a style.</summary>
    private static readonly Regex NonGenre = new(
        @"\b(?:seen live|favou?rites?|vocalists?|singer|songwriter|my |love[sd]? it|awesome|beautiful|best|albums? i own|spotify|british|uk|english|american|usa|us|german|deutsch|french|italian|swedish|dutch|belgian|canadian|australian|japanese|irish|scottish|spanish|norwegian|danish|finnish|polish|russian|brazilian|male|female)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsMusicalGenre(string tag)
    {
        var t = tag.Trim();
        if (t.Length == 0 || !t.Any(char.IsLetter)) return false;
        if (DecadeOrYear.IsMatch(t)) return false;
        return !NonGenre.IsMatch(t);
    }

    /// <summary>
    /// A label without any uppercase letter gets an uppercase first letter in every word (words
    /// split at spaces, '-', '/' and '&amp;', so "r&amp;b" gives "R&amp;B"); any other label is
    /// returned unchanged, keeping spellings like "UK Garage" or "deep House".
    /// </summary>
    public static string TitleCaseIfLower(string text)
    {
        if (text.Any(char.IsUpper)) return text;
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (i == 0 || chars[i - 1] is ' ' or '-' or '/' or '&')
                chars[i] = char.ToUpperInvariant(chars[i]);
        }
        return new string(chars);
    }
}
