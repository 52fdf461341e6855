/*
 * Test of the Rekordbox XML job: a collection of two tracks and one playlist, written here, loads
 * as two unselected MusicFiles and its playlist, and years written back change only the Year and
 * Genre attributes, leaving the rest of the file as it was.
 */
using System.Xml.Linq;
using DJMusicTagger.App.Services;
using Xunit;

namespace DJMusicTagger.Tests;

public sealed class RekordboxTests
{
    [Fact]
    public void ACollectionLoadsItsTracksAndPlaylistAndWritesYearsBack()
    {
        // A unique temp directory per run keeps the files of different runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "djmt-rekordbox-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var first = Path.Combine(dir, "Blue Monday.mp3");
        var second = Path.Combine(dir, "Levels.mp3");
        // The files only have to exist at the paths the Location attributes name; their content
        // plays no part.
        File.WriteAllBytes(first, new byte[16]);
        File.WriteAllBytes(second, new byte[16]);
        var xmlPath = Path.Combine(dir, "collection.xml");
        // Locations are file URIs from Uri.AbsoluteUri, so a space is percent-encoded, as in
        // "Blue%20Monday.mp3".
        File.WriteAllText(xmlPath, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <DJ_PLAYLISTS Version="1.0.0">
              <PRODUCT Name="rekordbox" Version="6.8.5" Company="AlphaTheta"/>
              <COLLECTION Entries="2">
                <TRACK TrackID="1" Name="Blue Monday" Artist="New Order" Album="Substance" Genre="Synth-pop" Year="1987" AverageBpm="130.00" Location="{new Uri(first).AbsoluteUri}"/>
                <TRACK TrackID="2" Name="Levels" Artist="Avicii" Album="Levels" Genre="" Year="0" AverageBpm="126.00" Location="{new Uri(second).AbsoluteUri}"/>
              </COLLECTION>
              <PLAYLISTS>
                <NODE Type="0" Name="ROOT" Count="1">
                  <NODE Name="Warm-up" Type="1" KeyType="0" Entries="2"><TRACK Key="1"/><TRACK Key="2"/></NODE>
                </NODE>
              </PLAYLISTS>
            </DJ_PLAYLISTS>
            """);
        var service = new RekordboxXmlService();

        var loaded = service.Load(xmlPath);
        // The first update sets both year and genre, and the second sets a year with a null genre;
        // Write returns the path of the backup it made.
        var backup = service.Write(loaded, [new(first, 1983, "Synth-pop 80s"), new(second, 2011, null)]);
        var tracks = XDocument.Load(xmlPath).Descendants("COLLECTION").Single().Elements("TRACK").ToList();

        // Year="0" loads as a null year, and both tracks load unselected.
        Assert.Equal(
            [("Blue Monday", "New Order", (int?)1987, false), ("Levels", "Avicii", null, false)],
            loaded.MusicFiles.Select(f => (f.Title, f.Artist, f.Year, f.IsSelected)));
        var playlist = Assert.Single(loaded.Playlists);
        Assert.Equal(("Warm-up", 2), (playlist.Name, playlist.TrackIds.Count));
        // Checks both years as written, Blue Monday's genre replaced, and Levels' Genre still
        // empty after a null genre.
        Assert.Equal(["1983", "2011"], tracks.Select(t => (string?)t.Attribute("Year")));
        Assert.Equal(["Synth-pop 80s", ""], tracks.Select(t => (string?)t.Attribute("Genre")));
        // The untouched AverageBpm values and the playlist's two entries show that the write did
        // not disturb the rest of the file.
        Assert.Equal(["130.00", "126.00"], tracks.Select(t => (string?)t.Attribute("AverageBpm")));
        Assert.Equal(2, XDocument.Load(xmlPath).Descendants("NODE").Single(n => (string?)n.Attribute("Name") == "Warm-up").Elements("TRACK").Count());
        // The backup keeps the content from before the write, with the old year 1987.
        Assert.Contains("Year=\"1987\"", File.ReadAllText(backup));
    }
}
