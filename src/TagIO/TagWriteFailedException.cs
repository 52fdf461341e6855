/*
 * A file's tags could not be written; the original file is left as it was where possible.
 */
namespace DJMusicTagger.App.TagIO;

public sealed class TagWriteFailedException(string path, string message)
    : TagIoException(path, message);
