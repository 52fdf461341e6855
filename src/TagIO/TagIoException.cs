/*
 * Base of every tag read and write failure; Path names the file concerned.
 */
namespace DJMusicTagger.App.TagIO;

public class TagIoException(string path, string message) : Exception(message)
{
    public string Path { get; } = path;
}
