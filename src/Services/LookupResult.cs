/*
 * Carries one track lookup's year, original year, genre, source name and candidate years back to
 * callers.
 */
namespace DJMusicTagger.App.Services;

public sealed record LookupResult(int? Year, int? OriginalYear, string? Genre, string Source, IReadOnlyList<DJMusicTagger.App.Models.YearSuggestion> Suggestions)
{
    /// <summary>
    /// This four-value overload lets callers deconstruct a result while leaving out Suggestions.
    /// </summary>
    public void Deconstruct(out int? year, out int? originalYear, out string? genre, out string source)
    {
        year = Year;
        originalYear = OriginalYear;
        genre = Genre;
        source = Source;
    }
}
