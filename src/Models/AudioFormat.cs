/*
 * Names the audio file formats the tagger distinguishes, plus Unknown.
 */
namespace DJMusicTagger.App.Models;

public enum AudioFormat
{
    Mp3,
    Flac,
    M4a,
    Aac,
    Aiff,
    Aif,
    Wav,
    Ogg,
    Opus,
    Wma,
    Unknown
}
