namespace DJMusicTagger.App.AiProviders;

/// <summary>
/// One AI provider: every lookup gets the track's title, artist, album and file name, and a null
/// answer means the model gave nothing usable.
/// </summary>
public interface IAiService
{
    Task<bool> IsAvailableAsync();
    Task<int?> LookupYearAsync(string? title, string? artist, string? album, string filename);
    Task<string?> LookupGenreAsync(string? title, string? artist, string? album, string filename);
    Task<IReadOnlyList<string>> FetchModelsAsync();
}
