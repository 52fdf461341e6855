/*
 * Implements IAiService without any network access: it reports itself unavailable, and every
 * lookup completes at once with null.
 */
using DJMusicTagger.App.Models;

namespace DJMusicTagger.App.AiProviders;

public sealed class NoOpAiService : IAiService
{
    public Task<bool> IsAvailableAsync() => Task.FromResult(false);

    public Task<int?> LookupYearAsync(string? title, string? artist, string? album, string filename) =>
        Task.FromResult<int?>(null);

    public Task<string?> LookupGenreAsync(string? title, string? artist, string? album, string filename) =>
        Task.FromResult<string?>(null);

    public Task<IReadOnlyList<string>> FetchModelsAsync() =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
}
