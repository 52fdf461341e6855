/*
 * Sends tag writes and genre reads to the ID3, FLAC or MP4 handler that matches the audio format,
 * and runs each call on a thread-pool task.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.TagIO;

public sealed class UniversalTagWriter
{
    private readonly Id3v2Handler _id3Handler = new();
    private readonly FlacHandler  _flacHandler = new();
    private readonly Mp4Handler   _mp4Handler = new();

    public Task WriteGenreAsync(string path, string genre, AudioFormat format,
        int? year = null, string? title = null, string? artist = null)
    {
        // Writability is checked before the task starts, so an unwritable format throws directly
        // from WriteGenreAsync instead of faulting the task.
        if (!format.CanWriteTags())
            throw new UnsupportedFormatException(format.RawValue());

        return Task.Run(() =>
        {
            switch (format)
            {
                case AudioFormat.Mp3:
                case AudioFormat.Aiff:
                case AudioFormat.Aif:
                case AudioFormat.Wav:
                    // The optional year, title and artist go to the handler together with the
                    // genre in one call.
                    _id3Handler.WriteGenre(path, genre, year, title, artist);
                    break;
                case AudioFormat.Flac:
                    _flacHandler.WriteGenre(path, genre, year, title, artist);
                    break;
                case AudioFormat.M4a:
                case AudioFormat.Aac:
                    _mp4Handler.WriteGenre(path, genre, year, title, artist);
                    break;
                // Reached only by a format that passes CanWriteTags but has no handler here; the
                // exception then faults the returned task.
                default:
                    throw new UnsupportedFormatException(format.RawValue());
            }
        });
    }

    /// <summary>
    /// There is no writability check here: an unsupported format throws inside the task, so the
    /// error appears only when the task is awaited.
    /// </summary>
    public Task<string> ReadGenreAsync(string path, AudioFormat format)
    {
        return Task.Run<string>(() =>
        {
            return format switch
            {
                AudioFormat.Mp3 or AudioFormat.Aiff or AudioFormat.Aif or AudioFormat.Wav
                    => _id3Handler.ReadGenre(path),
                AudioFormat.Flac
                    => _flacHandler.ReadGenre(path),
                AudioFormat.M4a or AudioFormat.Aac
                    => _mp4Handler.ReadGenre(path),
                _ => throw new UnsupportedFormatException(format.RawValue()),
            };
        });
    }
}
