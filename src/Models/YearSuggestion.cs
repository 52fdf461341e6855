/*
 * Pairs an offered year with its source, which shows in the label and decides uncertainty.
 */
namespace DJMusicTagger.App.Models;

/// <summary>
/// Ein angebotener Jahreswert zusammen mit seiner Quelle.
/// </summary>
public sealed record YearSuggestion(int Year, string Source)
{
    public string Label => $"{Year} · {Source}";

    /// <summary>
    /// Only the exact source names "KI" and "Datei-Tag" mark a suggestion uncertain.
    /// </summary>
    public bool IsUncertain => Source is "KI" or "Datei-Tag";
}
