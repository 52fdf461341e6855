/*
 * A file's tags could not be read (missing file, broken tag, unreadable container).
 */
namespace DJMusicTagger.App.TagIO;

public sealed class TagReadFailedException(string path, string message)
    : TagIoException(path, message);
