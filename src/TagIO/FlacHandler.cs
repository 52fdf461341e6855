/*
 * Reads and writes FLAC Vorbis comments through TagLib. ReadAllTags gives every value the scan
 * shows; writes go through TagLibAtomicWriter.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.TagIO;

public sealed class FlacHandler
{
    public TagData ReadAllTags(string path)
    {
        try
        {
            using var tagFile = TagLib.File.Create(path);
            var tag = tagFile.Tag;
            return new TagData
            {
                Title = tag.Title ?? "",
                Artist = string.IsNullOrEmpty(tag.FirstPerformer) ? tag.FirstAlbumArtist ?? "" : tag.FirstPerformer,
                Album = tag.Album ?? "",
                Year = tag.Year > 0 && DecadeCalculator.IsPlausibleYear((int)tag.Year) ? (int)tag.Year : null,
                Genre = Id3Genre.Normalize(tag.FirstGenre ?? ""),
                Duration = tagFile.Properties?.Duration.TotalSeconds ?? 0,
            };
        }
        catch (Exception ex)
        {
            throw new TagReadFailedException(path, ex.Message);
        }
    }

    public string ReadGenre(string path) => ReadAllTags(path).Genre;

    public void WriteGenre(string path, string genre, int? year = null, string? title = null, string? artist = null) =>
        TagLibAtomicWriter.Write(path, genre, year, title, artist);
}
