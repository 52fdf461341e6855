/*
 * Tests of tag reading and writing: a folder scan lists MP3, M4A and FLAC files with their tags,
 * genre and year written through UniversalTagWriter read back through UniversalTagReader for each
 * format (and a genre-only write keeps the year), the error types for an unwritable format and for
 * unreadable files, and the rules of Id3Genre.Normalize and FilenameParser.Fill. The audio files
 * are generated here as the smallest files TagLib accepts: silent MPEG frames, an M4A with only
 * ftyp and a movie header, a FLAC with only its stream info.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.TagIO;
using DJMusicTagger.App.Utilities;
using Xunit;

namespace DJMusicTagger.Tests;

public sealed class TagIoTests
{
    private static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "djmt-tagio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes an untagged audio file of the type the name's extension names.</summary>
    private static string CreateAudio(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, Path.GetExtension(name) switch
        {
            // 8 frames of 417 bytes: MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, zero payload.
            ".mp3" => Enumerable.Range(0, 8).SelectMany(_ => (byte[])[0xFF, 0xFB, 0x90, 0x00, .. new byte[413]]).ToArray(),
            // ftyp, then moov holding a version-0 mvhd: timescale 1000, duration 1000, rate 1.0, volume 1.0.
            ".m4a" => [.. Box("ftyp", "M4A \0\0\0\0M4A isom"u8.ToArray()),
                       .. Box("moov", Box("mvhd", [.. new byte[12], 0, 0, 0x03, 0xE8, 0, 0, 0x03, 0xE8, 0, 1, 0, 0, 1, .. new byte[75]]))],
            // "fLaC", then the last metadata block: STREAMINFO, block size 4096, 44.1 kHz, 2 channels, 16 bit.
            _ => [.. "fLaC"u8, 0x80, 0, 0, 34, 0x10, 0, 0x10, 0, 0, 0, 0, 0, 0, 0, 0x0A, 0xC4, 0x42, 0xF0, .. new byte[20]],
        });
        return path;
    }

    private static byte[] Box(string type, byte[] body)
    {
        var size = body.Length + 8;
        return [(byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size, .. System.Text.Encoding.ASCII.GetBytes(type), .. body];
    }

    [Fact]
    public async Task ScanListsEachAudioFileWithItsTags()
    {
        var dir = NewFolder();
        var writer = new UniversalTagWriter();
        await writer.WriteGenreAsync(CreateAudio(dir, "a.mp3"), "House", AudioFormat.Mp3, 1995, "One", "Alpha");
        await writer.WriteGenreAsync(CreateAudio(dir, "b.m4a"), "Techno", AudioFormat.M4a, 2001, "Two", "Beta");
        await writer.WriteGenreAsync(CreateAudio(dir, "c.flac"), "Disco", AudioFormat.Flac, 1978, "Three", "Gamma");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not audio");

        var files = await new FileScannerService().ScanDirectoryAsync(dir);

        Assert.Equal(
            [("a.mp3", "One", "Alpha", 1995, "House", AudioFormat.Mp3),
             ("b.m4a", "Two", "Beta", 2001, "Techno", AudioFormat.M4a),
             ("c.flac", "Three", "Gamma", 1978, "Disco", AudioFormat.Flac)],
            files.Select(f => (f.FileName, f.Title, f.Artist, f.Year ?? 0, f.Genre, f.Format)));
    }

    [Theory]
    [InlineData("t.mp3", AudioFormat.Mp3)]
    [InlineData("t.m4a", AudioFormat.M4a)]
    [InlineData("t.flac", AudioFormat.Flac)]
    public async Task GenreAndYearWrittenAreReadBackAndAGenreOnlyWriteKeepsTheYear(string name, AudioFormat format)
    {
        var path = CreateAudio(NewFolder(), name);
        var writer = new UniversalTagWriter();
        var reader = new UniversalTagReader();

        await writer.WriteGenreAsync(path, "Deep House", format, 1995);
        var tags = await reader.ReadAsync(path);
        Assert.Equal(("Deep House", 1995), (tags.Genre, tags.Year));

        await writer.WriteGenreAsync(path, "Deep House 90s", format);
        tags = await reader.ReadAsync(path);
        Assert.Equal(("Deep House 90s", 1995), (tags.Genre, tags.Year));
        Assert.Equal("Deep House 90s", await writer.ReadGenreAsync(path, format));
    }

    [Fact]
    public async Task AnMp3WriteReplacesTheId3v1TitleAndArtist()
    {
        var path = CreateAudio(NewFolder(), "v1.mp3");
        static byte[] Field(string text, int length) => [.. System.Text.Encoding.Latin1.GetBytes(text), .. new byte[length - text.Length]];
        File.AppendAllBytes(path, [.. "TAG"u8, .. Field("Old Title", 30), .. Field("Old Artist", 30), .. Field("Album", 30), .. "1980"u8, .. new byte[31]]);

        await new UniversalTagWriter().WriteGenreAsync(path, "House", AudioFormat.Mp3, null, "New Title", "New Artist");

        var tags = await new UniversalTagReader().ReadAsync(path);
        Assert.Equal(("New Title", "New Artist", "Album", 1980), (tags.Title, tags.Artist, tags.Album, tags.Year ?? 0));
    }

    [Fact]
    public async Task AnMp3WriteTurnsAV24TagIntoAValidV23Tag()
    {
        var path = CreateAudio(NewFolder(), "v24.mp3");
        // TALB with the v2.4 data length flag: a synchsafe length before the UTF-8 text.
        byte[] album = [0, 0, 0, 9, 0x03, .. "Kept €"u8];
        byte[] frames = [.. "TALB"u8, .. Id3v2Handler.EncodeSynchsafe(album.Length), 0x00, 0x01, .. album];
        File.WriteAllBytes(path, [.. "ID3"u8, 4, 0, 0, .. Id3v2Handler.EncodeSynchsafe(frames.Length), .. frames, .. File.ReadAllBytes(path)]);

        await new UniversalTagWriter().WriteGenreAsync(path, "Disco 80er", AudioFormat.Mp3, 1983);

        var tags = await new UniversalTagReader().ReadAsync(path);
        Assert.Equal(("Kept €", "Disco 80er", 1983), (tags.Album, tags.Genre, tags.Year ?? 0));
        // ID3v2.3 has no UTF-8: text frames are UTF-16 with a byte-order mark, the kept one too.
        var data = File.ReadAllBytes(path);
        Assert.Equal(3, data[3]);
        Assert.Equal([0x01, 0xFF, 0xFE], data[(data.AsSpan().IndexOf("TCON"u8) + 10)..][..3]);
        Assert.Equal([0x00, 0x01, 0xFF, 0xFE], data[(data.AsSpan().IndexOf("TALB"u8) + 9)..][..4]);
    }

    [Fact]
    public async Task AFormatWithoutTagWriterIsRejected()
    {
        var writer = new UniversalTagWriter();

        var ex = await Assert.ThrowsAsync<UnsupportedFormatException>(
            () => writer.WriteGenreAsync("/music/a.ogg", "House", AudioFormat.Ogg));
        Assert.Contains("ogg", ex.Message);
        await Assert.ThrowsAsync<UnsupportedFormatException>(() => writer.ReadGenreAsync("/music/a.wma", AudioFormat.Wma));
    }

    [Fact]
    public async Task AMissingOrBrokenFileFailsTheRead()
    {
        var dir = NewFolder();
        var missing = Path.Combine(dir, "missing.mp3");
        var broken = Path.Combine(dir, "broken.flac");
        File.WriteAllBytes(broken, "not a flac file"u8.ToArray());
        var reader = new UniversalTagReader();

        Assert.Equal(missing, (await Assert.ThrowsAsync<TagReadFailedException>(() => reader.ReadAsync(missing))).Path);
        await Assert.ThrowsAsync<TagReadFailedException>(() => reader.ReadAsync(broken));
        // A scan drops the unreadable file instead of failing.
        Assert.Empty(await new FileScannerService().ScanDirectoryAsync(dir));
    }

    [Theory]
    // Bare and bracketed ID3v1 numbers give the name.
    [InlineData("17", "Rock")]
    [InlineData(" (35) ", "House")]
    [InlineData("(127)", "Drum & Bass")]
    // Refinement text after the references wins.
    [InlineData("(4)(9)Eurodisco", "Eurodisco")]
    // ID3v2.3 keywords and the "((" escape.
    [InlineData("(RX)", "Remix")]
    [InlineData("((Live)", "(Live)")]
    // Numbers outside the list and plain text stay.
    [InlineData("(300)", "(300)")]
    [InlineData("Tech House", "Tech House")]
    public void Id3GenreNormalizeTurnsNumericGenresIntoNames(string raw, string expected)
    {
        Assert.Equal(expected, Id3Genre.Normalize(raw));
    }

    [Theory]
    // Both empty: split at the first " - "; pool tag and key/BPM go, version info stays.
    [InlineData("", "", "Artist - Title (Dirty) 8A 128_pn", "Title (Dirty)", "Artist", true, true)]
    // Leading key/BPM as key tools write it.
    [InlineData("", "", "8A - 128 - Artist - Title - Part 2", "Title - Part 2", "Artist", true, true)]
    // A tag that is set is kept; only the empty one is filled.
    [InlineData("Tagged", "", "Artist - Title [128 BPM]", "Tagged", "Artist", false, true)]
    // A track number before a separator goes; a number that is part of the name stays.
    [InlineData("", "", "01. 50 Cent - In Da Club", "In Da Club", "50 Cent", true, true)]
    // Without a separator the name is only a title; a bare trailing number is not a BPM.
    [InlineData("", "", "Route 66", "Route 66", "", true, false)]
    [InlineData("Tagged", "Someone", "Artist - Title", "Tagged", "Someone", false, false)]
    public void FilenameParserFillsOnlyEmptyTagsFromTheCleanedName(
        string tagTitle, string tagArtist, string stem, string title, string artist, bool titleFromName, bool artistFromName)
    {
        Assert.Equal(new FilenameParser.Result(title, artist, titleFromName, artistFromName),
            FilenameParser.Fill(tagTitle, tagArtist, stem));
    }
}
