/*
 * Finds audio files under a folder and turns each one into a MusicFile. ScanDirectoryAsync walks
 * the tree, drops hidden files and unsupported extensions, reads tags one file at a time through
 * the shared UniversalTagReader, and sorts the results. EnumerateAudioFiles applies the same
 * filters without reading tags. TryReadFileAsync fills title and artist from the file name and
 * returns null on any failure, so unreadable files simply drop out of a scan.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.TagIO;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Services;

public sealed class FileScannerService
{
    private readonly UniversalTagReader _reader = new();

    public async Task<List<MusicFile>> ScanDirectoryAsync(string directoryPath, bool recursive = true)
    {
        var result = new List<MusicFile>();
        if (!Directory.Exists(directoryPath)) return result;

        // Like EnumerateAudioFiles, inaccessible entries are skipped, so a folder the user may not
        // read does not end the whole scan.
        var files = Directory.EnumerateFiles(directoryPath, "*", new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible    = true,
        });

        foreach (var f in files)
        {
            if (IsHidden(f)) continue;
            // "Track.MP3" becomes "mp3"; a name without an extension yields an empty string.
            var ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant();
            if (!AudioFormatExtensions.SupportedExtensions.Contains(ext)) continue;

            // Each read is awaited before the next file starts, so files are read one at a time.
            var musicFile = await TryReadFileAsync(f);
            if (musicFile != null) result.Add(musicFile);
        }

        // Sort by path using an ordinal comparison.
        result.Sort((a, b) => string.CompareOrdinal(a.FilePath, b.FilePath));
        return result;
    }

    /// <summary>
    /// Lists the audio files of a directory only (no tag parsing), skipping
    /// hidden and inaccessible entries, sorted ordinally by path.
    /// </summary>
    public List<string> EnumerateAudioFiles(string directoryPath, bool recursive = true, CancellationToken ct = default)
    {
        var result = new List<string>();
        if (!Directory.Exists(directoryPath)) return result;

        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible    = true,
        };

        foreach (var f in Directory.EnumerateFiles(directoryPath, "*", opts))
        {
            // Cancellation is checked for every entry, skipped ones included, and surfaces as
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            if (IsHidden(f)) continue;
            var ext = Path.GetExtension(f).TrimStart('.').ToLowerInvariant();
            if (!AudioFormatExtensions.SupportedExtensions.Contains(ext)) continue;
            result.Add(f);
        }

        // Ordinal order compares code points, so "Zed.mp3" sorts before "abc.mp3".
        result.Sort(string.CompareOrdinal);
        return result;
    }

    public static void LogScan(string path, bool includeSubfolders)
    {
        DebugLogger.Shared.Log($"SCAN: {path} | Unterordner: {(includeSubfolders ? "ja" : "nein")}", DebugLogger.Level.File);
    }

    public async Task<MusicFile?> TryReadFileAsync(string path)
    {
        try
        {
            var td = await _reader.ReadAsync(path);
            var format = AudioFormatExtensions.FromPath(path);

            // Filename parsing as a fallback: the file stem is handed to the parser
            // together with the title/artist tags; non-empty results replace them.
            var parsed = FilenameParser.Fill(td.Title, td.Artist, Path.GetFileNameWithoutExtension(path));
            var title = parsed.Title.Length > 0 ? parsed.Title : td.Title;
            var artist = parsed.Artist.Length > 0 ? parsed.Artist : td.Artist;

            // The log line is written only when the file name changed the title or the artist.
            if (title != td.Title || artist != td.Artist)
            {
                DebugLogger.Shared.Log($"DATEINAME→TAGS: title '{td.Title}' → '{title}', artist '{td.Artist}' → '{artist}' | {Path.GetFileName(path)}", DebugLogger.Level.File);
            }

            DateTime? created = null;
            DateTime? modified = null;
            // File times are optional: any error reading them leaves both values null without
            // failing the read.
            try
            {
                var fi = new FileInfo(path);
                created = fi.CreationTime;
                modified = fi.LastWriteTime;
            }
            catch { }

            // tagTitle and tagArtist keep the reader's values, which come after its
            // track-number repair but before the file-name fallback.
            return new MusicFile(
                filePath: path,
                title: title,
                artist: artist,
                album: td.Album,
                year: td.Year,
                genre: td.Genre,
                duration: td.Duration,
                format: format,
                wasAutoFixed: td.WasAutoFixed,
                tagTitle: td.Title,
                tagArtist: td.Artist,
                addedDate: created,
                modifiedDate: modified);
        }
        catch { return null; }
    }

    private static bool IsHidden(string path)
    {
        // A leading dot counts as hidden whatever the attributes say; if the attributes can't be
        // read, the file is treated as visible.
        if (Path.GetFileName(path).StartsWith('.')) return true;
        try
        {
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.Hidden) != 0;
        }
        catch { return false; }
    }
}
