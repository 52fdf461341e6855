/*
 * Reads and writes the genre and year atoms of M4A/AAC files through TagLib. Reads return null
 * when the atom is missing; writes go through TagLibAtomicWriter.
 */
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.TagIO;

public sealed class Mp4Handler
{
    public string? ReadGenre(string path) => Read(path, tag =>
        tag.FirstGenre is { Length: > 0 } genre ? Id3Genre.Normalize(genre) : null);

    public int? ReadYear(string path) => Read(path, tag =>
        tag.Year > 0 && DecadeCalculator.IsPlausibleYear((int)tag.Year) ? (int)tag.Year : (int?)null);

    public void WriteGenre(string path, string genre, int? year = null, string? title = null, string? artist = null) =>
        TagLibAtomicWriter.Write(path, genre, year, title, artist);

    private static T Read<T>(string path, Func<TagLib.Tag, T> read)
    {
        try
        {
            using var tagFile = TagLib.File.Create(path);
            return read(tagFile.Tag);
        }
        catch (Exception ex)
        {
            throw new TagReadFailedException(path, ex.Message);
        }
    }
}
