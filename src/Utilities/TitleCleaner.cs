using System.Text.RegularExpressions;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// Title variants for the database search; the title in the file is never changed. Known version
/// blocks in brackets or after " - " ("Radio Edit", "Extended Mix", "Remastered 2009", "Live",
/// "feat. X") are removed, remixes ("Physical (Dave Clarke Remix)") give their base title, and
/// mashups ("A vs. B") split into their songs.
/// </summary>
public static class TitleCleaner
{
    /// <summary>Words of a version block that names no other recording than the original.</summary>
    private const string PlainVersion =
        @"original(?: mix| version)?|extended(?: mix| version)?|radio(?: edit| mix| version)|club mix|album version|single version|" +
        @"clean|explicit|dirty|instrumental|acapella|a cappella|intro|outro|short edit|mono|stereo|" +
        @"live(?: [^)\]]*)?|bootleg|" +
        @"feat\.? [^)\]]+|ft\.? [^)\]]+|featuring [^)\]]+";

    /// <summary>A block that points to a later release of an older song.</summary>
    private const string RemixVersion = @"[^()\[\]]*\b(?:remix|rmx|edit|rework|re-?edit|dub|vip|flip|remaster(?:ed)?)\b[^()\[\]]*";

    private static readonly Regex KnownBlock = new($@"\s*(?:\((?:{PlainVersion})\)|\[(?:{PlainVersion})\]|\s-\s(?:{PlainVersion})$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex RemixBlock = new($@"\s*(?:\(({RemixVersion})\)|\[({RemixVersion})\]|\s-\s({RemixVersion})$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex AnyBlock = new(@"\s*(?:\([^()]*\)|\[[^\[\]]*\])", RegexOptions.CultureInvariant);
    private static readonly Regex PartSuffix = new(@"\s*(?:[,(\[-]\s*)?\b(?:pt\.?|part|teil)\s*(?:\d+|[ivx]+)\b[)\]]?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex MashupSeparator = new(@"\s+(?:vs\.?|versus|x)\s+|\s+/\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex BrokenContraction = new(@"\b(\w+) (s|t|ll|re|ve|m|d)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string? Changed(string original, string result)
    {
        result = Regex.Replace(result, @"\s{2,}", " ").Trim();
        return result.Length > 0 && result != original.Trim() ? result : null;
    }

    /// <summary>The title without its known version and remix blocks, or null when none was found.</summary>
    public static string? CleanTitle(string title) => Changed(title, RemixBlock.Replace(KnownBlock.Replace(title, ""), ""));

    public static bool HasKnownSuffix(string title) => CleanTitle(title) is not null;

    /// <summary>The title without any bracketed block at all, or null when it has none.</summary>
    public static string? StripAllSuffixBlocks(string title) => Changed(title, AnyBlock.Replace(title, ""));

    /// <summary>"Title, Pt. 2" or "Title (Part II)" without the part number, or null.</summary>
    public static string? StripPartSuffix(string title) => Changed(title, PartSuffix.Replace(title, ""));

    /// <summary>The title of the original song for a remix or re-release, or null when the title names none.</summary>
    public static string? RemixBaseTitle(string title)
    {
        // Plain versions go first, so "Radio Edit" or "Original Mix" never count as a remix.
        var rest = KnownBlock.Replace(title, "");
        return RemixBlock.IsMatch(rest) ? Changed(title, RemixBlock.Replace(rest, "")) : null;
    }

    /// <summary>"Don t Stop" (an apostrophe lost in a file name) as "Don't Stop", or null when nothing was restored.</summary>
    public static string? RestoreContractions(string title) => Changed(title, BrokenContraction.Replace(title, "$1'$2"));

    /// <summary>The songs of a mashup title ("A vs. B", "A x B", "A / B"), or null for a single song.</summary>
    public static List<string>? MashupParts(string title)
    {
        var parts = MashupSeparator.Split(CleanTitle(title) ?? title).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        return parts.Count >= 2 ? parts : null;
    }

    /// <summary>
    /// The artist split into one group per mashup part ("A vs. B" for two parts), or null when
    /// the artist does not split into exactly that many groups.
    /// </summary>
    public static List<string>? MashupArtistGroups(string artist, int partCount)
    {
        var groups = MashupSeparator.Split(artist).Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
        return groups.Count == partCount ? groups : null;
    }
}
