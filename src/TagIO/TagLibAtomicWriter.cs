/*
 * Shared by the FLAC and MP4 handlers: TagLib edits a copy of the file beside the original, and
 * File.Replace then swaps the copy in, so a failed write never leaves a half-written file.
 */
namespace DJMusicTagger.App.TagIO;

internal static class TagLibAtomicWriter
{
    /// <summary>
    /// Sets genre and, where given, year, title and artist; null leaves the existing value.
    /// </summary>
    public static void Write(string path, string genre, int? year, string? title, string? artist)
    {
        var dir = Path.GetDirectoryName(path) ?? throw new TagWriteFailedException(path, "Cannot determine directory for atomic write");
        // The copy keeps the extension, because TagLib picks the container by it.
        var tmpPath = Path.Combine(dir, $".{Path.GetFileNameWithoutExtension(path)}.tmp-{Guid.NewGuid():N}{Path.GetExtension(path)}");
        try
        {
            File.Copy(path, tmpPath);
            using (var tagFile = TagLib.File.Create(tmpPath))
            {
                tagFile.Tag.Genres = genre.Length > 0 ? [genre] : [];
                if (year is { } y) tagFile.Tag.Year = (uint)y;
                if (title is not null) tagFile.Tag.Title = title;
                if (artist is not null) tagFile.Tag.Performers = [artist];
                tagFile.Save();
            }
            File.Replace(tmpPath, path, null);
        }
        catch (Exception ex)
        {
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            throw new TagWriteFailedException(path, ex.Message);
        }
    }
}
