/*
 * Reads a track's tags into a TagData on a thread-pool task and picks a route by the audio format
 * taken from the path. FLAC files are read entirely by the FLAC handler. Every other format is
 * read through TagLib first, and then the ID3 or MP4 handler may replace year and genre with
 * values it reads itself. Both routes end with the same repair of an artist field that holds only
 * a track number.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.TagIO;

public sealed class UniversalTagReader
{
    private readonly Id3v2Handler _id3Handler = new();
    private readonly Mp4Handler   _mp4Handler = new();
    private readonly FlacHandler  _flacHandler = new();

    public Task<TagData> ReadAsync(string path)
    {
        // The existence check runs before the task starts, so a missing file throws straight out
        // of ReadAsync instead of faulting the returned task; a caller awaiting inside a try still
        // catches it.
        if (!File.Exists(path))
            throw new TagReadFailedException(path, "File not found");

        return Task.Run(() =>
        {
            var format = AudioFormatExtensions.FromPath(path);
            var fileName = Path.GetFileName(path);
            DebugLogger.Shared.Log($"READ: {fileName}", DebugLogger.Level.File);

            if (format == AudioFormat.Flac)
            {
                // FLAC-Tags ausschliesslich ueber den eigenen FLAC-Handler lesen.
                try
                {
                    var flacTags = _flacHandler.ReadAllTags(path);
                    FixSwappedTrackNumberTags(flacTags, fileName);
                    DebugLogger.Shared.Log($"READ OK (FLAC-binary): title='{flacTags.Title}' artist='{flacTags.Artist}' genre='{flacTags.Genre}' year={flacTags.Year?.ToString() ?? "nil"}", DebugLogger.Level.File);
                    return flacTags;
                }
                catch (TagIoException e)
                {
                    DebugLogger.Shared.Log($"READ FAILED (FLAC-binary): {fileName} — {e.Message}", DebugLogger.Level.Error);
                    // Tag I/O exceptions are rethrown unchanged so their own type reaches the
                    // caller; only other exceptions get wrapped below.
                    throw;
                }
                catch (Exception e)
                {
                    DebugLogger.Shared.Log($"READ FAILED (FLAC-binary): {fileName} — {e.Message}", DebugLogger.Level.Error);
                    throw new TagReadFailedException(path, e.Message);
                }
            }

            try
            {
                var result = new TagData();

                using (var tagFile = TagLib.File.Create(path))
                {
                    result.Title    = tagFile.Tag.Title ?? "";
                    // Artist: first performer, falling back to the first album artist.
                    result.Artist   = string.IsNullOrEmpty(tagFile.Tag.FirstPerformer)
                        ? (tagFile.Tag.FirstAlbumArtist ?? "")
                        : tagFile.Tag.FirstPerformer;
                    result.Album    = tagFile.Tag.Album ?? "";
                    result.Duration = tagFile.Properties?.Duration.TotalSeconds ?? 0;
                    // Jahr plausibel? Sonst null, damit der Decade-Fallback greift.
                    if (tagFile.Tag.Year > 0 && DecadeCalculator.IsPlausibleYear((int)tagFile.Tag.Year))
                        result.Year = (int)tagFile.Tag.Year;
                    result.Genre = CleanGenreString(tagFile.Tag.FirstGenre ?? "");
                }

                // When the handler returns a year, it replaces whatever TagLib gave, even a
                // plausible one; an unsupported format or a thrown error yields null and keeps the
                // TagLib value.
                var binaryYear = ReadYearBinary(path, format);
                if (binaryYear.HasValue) result.Year = binaryYear;

                var binaryGenre = ReadGenreBinary(path, format);
                // Genre follows the same rule: a non-empty handler value replaces the cleaned
                // TagLib genre, and an empty one keeps it.
                if (!string.IsNullOrEmpty(binaryGenre)) result.Genre = binaryGenre;

                FixSwappedTrackNumberTags(result, fileName);

                DebugLogger.Shared.Log($"READ OK: title='{result.Title}' artist='{result.Artist}' genre='{result.Genre}' year={result.Year?.ToString() ?? "nil"}", DebugLogger.Level.File);
                return result;
            }
            catch (TagIoException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new TagReadFailedException(path, ex.Message);
            }
        });
    }

    /// <summary>
    /// Returns null for formats without a year handler and for any exception the handler throws, so
    /// a failed binary read never fails the whole read.
    /// </summary>
    private int? ReadYearBinary(string path, AudioFormat format)
    {
        try
        {
            return format switch
            {
                AudioFormat.Mp3 or AudioFormat.Aiff or AudioFormat.Aif or AudioFormat.Wav
                    => _id3Handler.ReadYear(path),
                AudioFormat.M4a or AudioFormat.Aac
                    => _mp4Handler.ReadYear(path),
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Works like ReadYearBinary, with the empty string as "nothing found" and a handler's null
    /// turned into empty.
    /// </summary>
    private string ReadGenreBinary(string path, AudioFormat format)
    {
        try
        {
            return format switch
            {
                AudioFormat.Mp3 or AudioFormat.Aiff or AudioFormat.Aif or AudioFormat.Wav
                    => _id3Handler.ReadGenre(path) ?? "",
                AudioFormat.M4a or AudioFormat.Aac
                    => _mp4Handler.ReadGenre(path) ?? "",
                AudioFormat.Flac
                    => _flacHandler.ReadGenre(path) ?? "",
                _ => "",
            };
        }
        catch { return ""; }
    }

    /// <summary>
    /// Repairs tags where the artist field holds only a track number and the
    /// title holds "Artist - Title": the title is split at the first " - " and
    /// both parts are moved into artist and title.
    /// </summary>
    private static void FixSwappedTrackNumberTags(TagData data, string fileName)
    {
        // Example: artist "07" and title "Some Artist - Some Song" become artist "Some Artist" and
        // title "Some Song". With "A - B - C" only the first separator splits, giving artist "A"
        // and title "B - C".
        if (!IsTrackNumber(data.Artist)) return;

        var dash = data.Title.IndexOf(" - ", StringComparison.Ordinal);
        // The separator needs a space on both sides, so a title like "A-B" or "A -B" is left
        // untouched.
        if (dash < 0) return;

        var trueArtist = data.Title.Substring(0, dash).Trim();
        var trueTitle  = data.Title.Substring(dash + " - ".Length).Trim();
        // If either side is blank after trimming, as with " - Song", the tags stay as they were
        // and WasAutoFixed is not set.
        if (trueArtist.Length == 0 || trueTitle.Length == 0) return;

        DebugLogger.Shared.Log($"TAG-FIX: artist '{data.Artist}' → '{trueArtist}', title '{data.Title}' → '{trueTitle}' | {fileName}", DebugLogger.Level.File);
        data.Artist = trueArtist;
        data.Title  = trueTitle;
        data.WasAutoFixed = true;
    }

    private static bool IsTrackNumber(string s)
    {
        var t = s.Trim();
        // Empty or whitespace-only text is not a track number, and values like "7a" or "1/12"
        // fail.
        return t.Length > 0 && t.All(char.IsDigit);
    }

    /// <summary>
    /// Normalises a genre value coming from a tag.
    /// </summary>
    private static string CleanGenreString(string raw)
        => Id3Genre.Normalize(raw);
}
