/*
 * The prompts that every AI provider sends, and the reading of the year from the answer. The year
 * prompt asks for the original release year as four digits or "Unknown"; the genre prompt asks
 * for one genre name. Parts that are empty are left out of a prompt.
 */
using System.Text;

namespace DJMusicTagger.App.Utilities;

public static class AiPromptBuilder
{
    public static string BuildPrompt(string? title, string? artist, string? album, string filename)
    {
        var sb = new StringBuilder("What is the original release year of this song? ");
        sb.Append("Give the year of the first release, not of a compilation, remaster or re-release. ");
        AppendTrack(sb, title, artist, album);
        if (filename.Trim().Length > 0) sb.Append($"Filename: {filename.Trim()}\n");
        sb.Append("Answer with the four-digit year only, or Unknown if you do not know it.");
        return sb.ToString();
    }

    public static string BuildGenrePrompt(string? title, string? artist, string? album)
    {
        var sb = new StringBuilder("Which music genre best describes this song for a DJ? ");
        AppendTrack(sb, title, artist, album);
        sb.Append("Answer with the genre name only (for example House, Disco or Hip Hop), or Unknown.");
        return sb.ToString();
    }

    /// <summary>The first plausible four-digit year in the answer; "Unknown" or none gives null.</summary>
    public static int? ParseYear(string content) => DecadeCalculator.ParseYear(content);

    public static void LogAnswer(string providerName, string content, int? year) =>
        DebugLogger.Shared.Log(
            $"{providerName}: Antwort \"{content.Trim()}\" → {(year?.ToString() ?? "kein Jahr")}",
            DebugLogger.Level.Api);

    private static void AppendTrack(StringBuilder sb, string? title, string? artist, string? album)
    {
        sb.Append('\n');
        if (!string.IsNullOrWhiteSpace(title)) sb.Append($"Title: {title.Trim()}\n");
        if (!string.IsNullOrWhiteSpace(artist)) sb.Append($"Artist: {artist.Trim()}\n");
        if (!string.IsNullOrWhiteSpace(album)) sb.Append($"Album: {album.Trim()}\n");
    }
}
