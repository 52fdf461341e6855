/*
 * Keeps, in memory only, the tags each file had before the last write session touched it, so the
 * whole session can be undone. BeginSession starts a new, empty session; TagUpdateService calls
 * Register before every write (also from parallel writes); UndoAsync writes the recorded genre,
 * year and any recorded title/artist back through the given UniversalTagWriter, newest entry
 * first, and empties the session, so it cannot be undone twice. Nothing survives an app restart.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.TagIO;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Services;

public sealed class WriteUndoManager
{
    public static WriteUndoManager Shared { get; } = new();

    private readonly object _lock = new();
    private List<Entry> _entries = new();

    /// <summary>True while the current session holds at least one recorded file.</summary>
    public bool CanUndo
    {
        get { lock (_lock) return _entries.Count > 0; }
    }

    /// <summary>Drops the previous session's records; later registrations form the new session.</summary>
    public void BeginSession()
    {
        lock (_lock) _entries = new List<Entry>();
    }

    /// <summary>
    /// Records a file's tags as they were before a write. A null title or artist means the write
    /// leaves that tag alone, so undo leaves it alone too.
    /// </summary>
    public void Register(string path, AudioFormat format, string originalGenre, int? originalYear,
        string? originalTitle, string? originalArtist)
    {
        lock (_lock)
            _entries.Add(new Entry(path, format, originalGenre, originalYear, originalTitle, originalArtist));
    }

    /// <summary>
    /// Restores every file of the current session; a file that fails is counted and logged, and
    /// the others are still restored.
    /// </summary>
    public async Task<UndoResult> UndoAsync(UniversalTagWriter writer)
    {
        List<Entry> entries;
        lock (_lock)
        {
            entries = _entries;
            _entries = new List<Entry>();
        }

        var restored = new List<Entry>();
        int failed = 0;
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var entry = entries[i];
            try
            {
                await writer.WriteGenreAsync(entry.Path, entry.OriginalGenre, entry.Format,
                    entry.OriginalYear, entry.OriginalTitle, entry.OriginalArtist);
                restored.Add(entry);
                DebugLogger.Shared.Log(
                    $"UNDO: {Path.GetFileName(entry.Path)} | genre → \"{entry.OriginalGenre}\"",
                    DebugLogger.Level.Write);
            }
            catch (Exception error)
            {
                failed++;
                DebugLogger.Shared.Log(
                    $"UNDO FAILED: {Path.GetFileName(entry.Path)} — {error.Message}",
                    DebugLogger.Level.Error);
            }
        }
        return new UndoResult(restored.Count, failed, restored);
    }

    /// <summary>One file's tags before the write.</summary>
    public sealed record Entry(string Path, AudioFormat Format, string OriginalGenre, int? OriginalYear,
        string? OriginalTitle, string? OriginalArtist);

    /// <param name="RestoredEntries">The entries written back successfully, newest first.</param>
    public sealed record UndoResult(int Restored, int Failed, IReadOnlyList<Entry> RestoredEntries);
}
