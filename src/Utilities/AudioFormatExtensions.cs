using DJMusicTagger.App.Models;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// File extensions and names of the audio formats. Tags are written to MP3, AIFF, WAV (ID3v2),
/// FLAC (Vorbis comments) and M4A/AAC (MP4 atoms); the other formats are listed and read only.
/// </summary>
public static class AudioFormatExtensions
{
    /// <summary>Lower-case extensions without the dot that a scan picks up.</summary>
    public static readonly IReadOnlySet<string> SupportedExtensions =
        new HashSet<string> { "mp3", "flac", "m4a", "aac", "aiff", "aif", "wav", "ogg", "opus", "wma" };

    public static AudioFormat FromPath(string path) =>
        Path.GetExtension(path).TrimStart('.').ToLowerInvariant() switch
        {
            "mp3" => AudioFormat.Mp3,
            "flac" => AudioFormat.Flac,
            "m4a" => AudioFormat.M4a,
            "aac" => AudioFormat.Aac,
            "aiff" => AudioFormat.Aiff,
            "aif" => AudioFormat.Aif,
            "wav" => AudioFormat.Wav,
            "ogg" => AudioFormat.Ogg,
            "opus" => AudioFormat.Opus,
            "wma" => AudioFormat.Wma,
            _ => AudioFormat.Unknown,
        };

    /// <summary>The extension the format stands for ("mp3"), or "unknown".</summary>
    public static string RawValue(this AudioFormat format) => format.ToString().ToLowerInvariant();

    public static string DisplayName(this AudioFormat format) =>
        format == AudioFormat.Unknown ? "?" : format.ToString().ToUpperInvariant();

    public static bool CanWriteTags(this AudioFormat format) => format is AudioFormat.Mp3 or AudioFormat.Aiff
        or AudioFormat.Aif or AudioFormat.Wav or AudioFormat.Flac or AudioFormat.M4a or AudioFormat.Aac;
}
