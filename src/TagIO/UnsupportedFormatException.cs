/*
 * The audio format has no tag handler (for example OGG or WMA); the format's name is the message.
 */
namespace DJMusicTagger.App.TagIO;

public sealed class UnsupportedFormatException(string format)
    : TagIoException("", $"Format nicht unterstützt: {format}");
