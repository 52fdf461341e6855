/*
 * Tests of TagUpdateService and the session undo: a genre written through UpdateGenreAsync is put
 * back by UndoLastSessionAsync, a failed restore is counted, and ComputeGenreString builds the
 * genre from the existing and the looked-up genre with stale decade labels removed and mappings
 * applied. The MP3 under test is generated here: a few silent MPEG-1 Layer III frames.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.TagIO;
using DJMusicTagger.App.Utilities;
using Xunit;

namespace DJMusicTagger.Tests;

public sealed class TagUpdateTests
{
    /// <summary>Writes frames of 417 bytes (128 kbit/s, 44.1 kHz, no padding) with a zero payload.</summary>
    private static string CreateMp3()
    {
        var dir = Path.Combine(Path.GetTempPath(), "djmt-tagupdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "Artist - Title.mp3");
        var frame = new byte[417];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x00;
        using (var stream = File.Create(path))
            for (int i = 0; i < 8; i++) stream.Write(frame);
        return path;
    }

    /// <summary>Genre lookup and mappings on, decade writing off; only the two given decade labels.</summary>
    private static AppSettings GenreSettings(bool overwrite = false)
    {
        var settings = new AppSettings
        {
            WriteDecadeToGenre = false,
            EnableGenreLookup = true,
            ApplyGenreMappings = true,
            AutoAddGenreMappings = false,
            GenreOverwriteExisting = overwrite,
            FillEmptyTagsFromFilename = false,
            RepairBrokenTagStructure = false,
        };
        settings.GenreMappings.Clear();
        settings.GenreMappings.Add(new GenreMapping("drum and bass", "Drum & Bass"));
        settings.DecadeRules.Clear();
        settings.DecadeRules.Add(new DecadeRule { From = 1990, To = 1999, Label = "90s" });
        settings.DecadeRules.Add(new DecadeRule { From = 2000, To = 2009, Label = "2000s" });
        return settings;
    }

    [Fact]
    public async Task UndoLastSessionRestoresTheGenreWrittenByUpdate()
    {
        var path = CreateMp3();
        var writer = new UniversalTagWriter();
        await writer.WriteGenreAsync(path, "House", AudioFormat.Mp3, 1995);
        var file = new MusicFile(path, "Title", "Artist", "", 1995, "House", 1, AudioFormat.Mp3)
        {
            DiscoveredGenre = "drum and bass",
        };
        var service = new TagUpdateService();

        WriteUndoManager.Shared.BeginSession();
        var result = await service.UpdateGenreAsync(file, GenreSettings());

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("House Drum & Bass", await writer.ReadGenreAsync(path, AudioFormat.Mp3));
        Assert.True(WriteUndoManager.Shared.CanUndo);

        var undo = await service.UndoLastSessionAsync();

        Assert.Equal((1, 0), (undo.Restored, undo.Failed));
        Assert.Equal(path, Assert.Single(undo.RestoredEntries).Path);
        Assert.Equal("House", await writer.ReadGenreAsync(path, AudioFormat.Mp3));
        Assert.Equal(1995, new Id3v2Handler().ReadYear(path));
        Assert.False(WriteUndoManager.Shared.CanUndo);
    }

    [Fact]
    public async Task UndoCountsAFileThatCannotBeRestoredAsFailed()
    {
        var missing = Path.Combine(Path.GetTempPath(), "djmt-missing-" + Guid.NewGuid().ToString("N") + ".mp3");
        WriteUndoManager.Shared.BeginSession();
        WriteUndoManager.Shared.Register(missing, AudioFormat.Mp3, "House", 1995, null, null);

        var undo = await WriteUndoManager.Shared.UndoAsync(new UniversalTagWriter());

        Assert.Equal((0, 1), (undo.Restored, undo.Failed));
        Assert.Empty(undo.RestoredEntries);
        Assert.False(WriteUndoManager.Shared.CanUndo);
    }

    [Theory]
    // A stale decade label is removed; the looked-up genre is already in the existing one.
    [InlineData("House 2000s", "house", false, "House")]
    // Overwrite replaces the existing genre, decade label included.
    [InlineData("House 90s", "drum and bass", true, "Drum & Bass")]
    // Without a lookup result the existing genre is cleaned and mapped.
    [InlineData("drum and bass 90s", null, false, "Drum & Bass")]
    // An empty result gives null.
    [InlineData("90s", null, false, null)]
    public void ComputeGenreStringBuildsTheGenreFromExistingAndLookedUpGenre(
        string existing, string? discovered, bool overwrite, string? expected)
    {
        var file = new MusicFile("/music/a.mp3", "Title", "Artist", "", null, existing, 1, AudioFormat.Mp3)
        {
            DiscoveredGenre = discovered,
        };

        Assert.Equal(expected, new TagUpdateService().ComputeGenreString(file, GenreSettings(overwrite)));
    }

    [Fact]
    public void ComputeGenreStringAddsAMappingForANewLookedUpGenre()
    {
        var settings = GenreSettings();
        settings.AutoAddGenreMappings = true;
        var file = new MusicFile("/music/a.mp3", "Title", "Artist", "", null, "", 1, AudioFormat.Mp3)
        {
            DiscoveredGenre = "deep house",
        };

        Assert.Equal("Deep House", new TagUpdateService().ComputeGenreString(file, settings));
        Assert.True(GenreMapping.Contains("deep house", settings.GenreMappings));
    }
}
