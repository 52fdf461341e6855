using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// Artist names as the lookups compare them: compacted (lower case, no accents, no punctuation
/// or spaces, no leading "the") and split into the credited artists.
/// </summary>
public static class ArtistParser
{
    private static readonly Regex Separator = new(@"\s+(?:feat\.?|ft\.?|featuring|vs\.?|x|&|and|und|with|presents|pres\.)\s+|\s*[,;/+]\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string CompactForMatching(string text)
    {
        var decomposed = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        var compact = sb.ToString();
        return compact.StartsWith("the", StringComparison.Ordinal) && text.Trim().StartsWith("the ", StringComparison.OrdinalIgnoreCase)
            ? compact[3..]
            : compact;
    }

    /// <summary>The compacted names of every credited artist ("A feat. B" gives "a" and "b").</summary>
    public static IReadOnlyList<string> Tokens(string artist) =>
        Separator.Split(artist).Select(CompactForMatching).Where(t => t.Length > 0).Distinct().ToList();

    /// <summary>The first credited artist, or null when the artist names only one.</summary>
    public static string? PrimaryArtist(string artist)
    {
        var parts = Separator.Split(artist.Trim());
        return parts.Length > 1 && parts[0].Trim().Length > 0 ? parts[0].Trim() : null;
    }

    public static string PrimaryOrSelf(string artist) => PrimaryArtist(artist) ?? artist;
}
