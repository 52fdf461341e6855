using System.Text.RegularExpressions;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// Fills an empty title or artist from a file name in the style "Artist - Title" (a leading track
/// number such as "01 - " or "01. " is dropped). Before the split, pool tags ("_pn") and the key/BPM
/// labels that DJ pools and key tools add at the start or end of a name ("8A - 128 - ", " 8A 128",
/// " [128 BPM]") are removed; version info such as "(Dirty)" stays. Tags that are already set are
/// kept.
/// </summary>
public static class FilenameParser
{
    public sealed record Result(string Title, string Artist, bool TitleFromName, bool ArtistFromName);

    /// <summary>"01 - ", "01. ", "1) ": a number of up to three digits followed by a separator, so "50 Cent" keeps its number.</summary>
    private static readonly Regex TrackNumber = new(@"^\d{1,3}\s*[-.)]\s+", RegexOptions.CultureInvariant);

    /// <summary>Camelot key 1A–12B.</summary>
    private const string Key = @"(?:1[0-2]|0?[1-9])[AB]";

    /// <summary>A tempo: two or three digits, optionally with decimals.</summary>
    private const string Bpm = @"\d{2,3}(?:[.,]\d+)?";

    /// <summary>Pool suffix "_pn" at the end of the name.</summary>
    private static readonly Regex PoolTag = new(@"_pn$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A trailing key/BPM label after a separator, bracketed or not: "8A", "8A 128", "128 8A",
    /// "128 BPM", "[8A - 128]". A bare number alone is not removed, so "Route 66" keeps its number.
    /// </summary>
    private static readonly Regex TrailingKeyBpm = new(
        $@"(?<=^|[\s\-\)\]])[\(\[]?\s*(?:{Key}(?:[\s\-]+{Bpm}(?:\s?bpm)?)?|{Bpm}(?:\s?bpm)?[\s\-]+{Key}|{Bpm}\s?bpm)\s*[\)\]]?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A leading key label, as key tools write it: "8A - 128 - Artist - Title" or "8A - Artist - Title".</summary>
    private static readonly Regex LeadingKeyBpm = new(
        $@"^(?:{Key}|{Bpm}\s?bpm)(?:\s*-\s*{Bpm}(?:\s?bpm)?)?\s+-\s+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static Result Fill(string title, string artist, string fileStem)
    {
        var titleEmpty = title.Trim().Length == 0;
        var artistEmpty = artist.Trim().Length == 0;
        if (!titleEmpty && !artistEmpty) return new Result(title, artist, false, false);

        var stem = Clean(fileStem);
        var dash = stem.IndexOf(" - ", StringComparison.Ordinal);
        string nameArtist = "", nameTitle = stem.Trim(' ', '-');
        if (dash > 0)
        {
            nameArtist = stem[..dash].Trim();
            nameTitle = stem[(dash + 3)..].Trim();
        }

        var fillTitle = titleEmpty && nameTitle.Length > 0;
        var fillArtist = artistEmpty && nameArtist.Length > 0;
        return new Result(fillTitle ? nameTitle : title, fillArtist ? nameArtist : artist, fillTitle, fillArtist);
    }

    /// <summary>
    /// Drops the pool tag, turns underscores into spaces, then strips key/BPM labels and a track
    /// number until none is left at either end.
    /// </summary>
    private static string Clean(string fileStem)
    {
        var text = PoolTag.Replace(fileStem.Trim(), "").Replace('_', ' ').Trim();
        string before;
        do
        {
            before = text;
            text = TrailingKeyBpm.Replace(text, "").TrimEnd(' ', '-');
            text = LeadingKeyBpm.Replace(text, "").Trim();
            text = TrackNumber.Replace(text, "").Trim();
        }
        while (text != before);
        return text;
    }
}
