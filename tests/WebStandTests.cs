/*
 * Tests of the online lookups and the update check against the web stand-in
 * (stubs/webstand/webstand.py), which plays MusicBrainz, Spotify, OpenAI, Claude, Wikidata,
 * Discogs, Last.fm and the update manifest from the dozen tracks in stubs/webstand/catalog.json.
 * The fixture starts it once for the class as an HTTPS proxy and points this process's HTTP clients and certificate trust at it, so the
 * services run unchanged against their real URLs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using DJMusicTagger.App.AiProviders;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.Utilities;
using Xunit;

namespace DJMusicTagger.Tests;

/// <summary>
/// Runs the web stand-in for the tests of one class, routes HTTPS through it and stops it by its
/// process id afterwards.
/// </summary>
public sealed class WebStand : IDisposable
{
    private readonly Process _process;

    /// <summary>The stand-in's request log (one line per request, from its stderr).</summary>
    public ConcurrentQueue<string> Log { get; } = new();

    /// <summary>The manifest the stand-in serves as downloads.example/.../version-windows.json.</summary>
    public string VersionFile { get; } = Path.Combine(TestEnvironment.DataDirectory, "version-windows.json");

    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int setenv(string name, string value, int overwrite);

    public WebStand()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            root = root.Parent ?? throw new DirectoryNotFoundException("no stubs/ above " + AppContext.BaseDirectory);
        var dir = Path.Combine(root.FullName, "stubs", "webstand");

        var start = new ProcessStartInfo("python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(dir, "webstand.py"));
        start.ArgumentList.Add("0");
        start.ArgumentList.Add(VersionFile);
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Log.Enqueue(e.Data); };
        _process.BeginErrorReadLine();
        var port = int.Parse(_process.StandardOutput.ReadLine()?.Trim()
            ?? throw new InvalidOperationException("the web stand-in printed no port"));

        // The default proxy is set directly instead of through HTTPS_PROXY, because .NET reads that
        // variable only once, and another test class may already have sent a request. Loopback
        // addresses (the licence stand-in, local AI servers) still go direct.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}") { BypassProxyOnLocal = true };
        // OpenSSL reads SSL_CERT_FILE from the native environment, which
        // Environment.SetEnvironmentVariable does not change on Linux. It must be set before this
        // process checks its first certificate.
        if (OperatingSystem.IsLinux())
            setenv("SSL_CERT_FILE", Path.Combine(dir, "cert.pem"), 1);
    }

    /// <summary>Writes the manifest with the running assembly's version and build.</summary>
    public void ServeRunningVersion()
    {
        var v = typeof(UpdateCheckService).Assembly.GetName().Version!;
        File.WriteAllText(VersionFile, $$"""
            { "version": "{{v.Major}}.{{v.Minor}}.{{v.Build}}", "build": {{Math.Max(0, v.Revision)}},
              "release_notes_de": "Neu", "release_notes_en": "New" }
            """);
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

public sealed class WebStandTests : IClassFixture<WebStand>
{
    private readonly WebStand _stand;

    public WebStandTests(WebStand stand) => _stand = stand;

    /// <summary>MusicBrainz on, Spotify off; OpenAI without a key, so no AI provider is asked.</summary>
    private static AppSettings Settings() => new()
    {
        UseMusicBrainz = true,
        UseSpotify = false,
        SelectedProvider = AiProvider.OpenAi,
        ApiKey = "",
    };

    private static MusicFile Track(string title, string artist, string album) =>
        new(Path.Combine(TestEnvironment.DataDirectory, $"{artist} - {title}.mp3"), title, artist, album,
            null, "House", 240, AudioFormat.Mp3);

    [Fact]
    public async Task MusicBrainzGivesCatalogFilesTheirOriginalYearAndAnUnknownTrackEndsNotFound()
    {
        var service = new YearLookupService();

        // Blue Monday's album is a 1987 compilation; the earliest date, 1983, wins.
        var blueMonday = await service.LookupYearAsync(Track("Blue Monday", "New Order", "Substance"), Settings());
        var children = await service.LookupYearAsync(Track("Children", "Robert Miles", "Dreamland"), Settings());
        var unknown = await service.LookupYearAsync(Track("Quiet Lanterns", "Nobody Known", "Nowhere"), Settings());

        Assert.Equal((1983, "musicbrainz"), (blueMonday.Year, blueMonday.Source));
        Assert.Equal((1995, "musicbrainz"), (children.Year, children.Source));
        Assert.Null(unknown.Year);
    }

    [Fact]
    public async Task ATrackMusicBrainzMissesIsFoundThroughSpotifyOnlyWithCredentials()
    {
        var file = Track("Neon Harbour", "Kai Lindqvist", "Harbour Lights");
        var settings = Settings();
        settings.UseSpotify = true;

        var logged = _stand.Log.Count;
        var withoutCredentials = await new YearLookupService().LookupYearAsync(file, settings);
        Assert.Null(withoutCredentials.Year);
        Assert.DoesNotContain(_stand.Log.Skip(logged), line => line.Contains("spotify.com"));

        settings.SpotifyClientId = SpotifyClientId;
        settings.SpotifyClientSecret = SpotifyClientSecret;
        var withCredentials = await new YearLookupService().LookupYearAsync(file, settings);
        Assert.Equal((2019, "spotify"), (withCredentials.Year, withCredentials.Source));
    }

    private const string SpotifyClientId = "0123456789abcdef0123456789abcdef";
    private const string SpotifyClientSecret = "fedcba9876543210fedcba9876543210";

    [Fact]
    public async Task TheSpotifyTokenIsNotReusedForOtherCredentials()
    {
        var spotify = new SpotifyService();
        Assert.True(await spotify.TestConnectionAsync(SpotifyClientId, SpotifyClientSecret));
        Assert.False(await spotify.TestConnectionAsync(SpotifyClientId, "not-the-secret"));
    }

    [Fact]
    public async Task WikidataIsTheFallbackForATrackMusicBrainzMisses()
    {
        var settings = Settings();
        settings.UseWikidata = true;

        var result = await new YearLookupService().LookupYearAsync(Track("Neon Harbour", "Kai Lindqvist", "Harbour Lights"), settings);

        Assert.Equal((2019, "wikidata"), (result.Year, result.Source));
    }

    [Fact]
    public async Task ATagYearGetsItsGenreFromDiscogsWithTheAppKeyElseFromLastFm()
    {
        var file = new MusicFile(Path.Combine(TestEnvironment.DataDirectory, "New Order - Blue Monday.mp3"),
            "Blue Monday", "New Order", "Substance", 1983, "", 240, AudioFormat.Mp3);
        var settings = Settings();
        settings.EnableGenreLookup = true;
        settings.UseDiscogs = true;
        settings.UseLastFm = true;
        settings.LastFmApiKey = "lastfm-key";

        // Without the app key Discogs is skipped, and Last.fm's lowercase tag is capitalized.
        var fromLastFm = await new YearLookupService().LookupYearAsync(file, settings);
        Environment.SetEnvironmentVariable("DJMUSICTAGGER_DISCOGS_KEY", "app-key");
        Environment.SetEnvironmentVariable("DJMUSICTAGGER_DISCOGS_SECRET", "app-secret");
        var fromDiscogs = await new YearLookupService().LookupYearAsync(file, settings);
        Environment.SetEnvironmentVariable("DJMUSICTAGGER_DISCOGS_KEY", null);

        Assert.Equal((1983, "tag", "Synth-Pop"), (fromLastFm.Year, fromLastFm.Source, fromLastFm.Genre));
        Assert.Equal("Synth-pop", fromDiscogs.Genre);
    }

    [Fact]
    public async Task AClaudeYearIsWrittenWithoutConfirmationAndOnlyOfferedWithIt()
    {
        var settings = new AppSettings
        {
            UseMusicBrainz = false,
            SelectedProvider = AiProvider.Claude,
            ApiKey = "sk-ant-test",
            AiYearNeedsConfirmation = false,
        };
        var file = Track("Children", "Robert Miles", "Dreamland");

        var written = await new YearLookupService().LookupYearAsync(file, settings);
        settings.AiYearNeedsConfirmation = true;
        var offered = await new YearLookupService().LookupYearAsync(file, settings);

        Assert.Equal((1995, "ai"), (written.Year, written.Source));
        Assert.Null(offered.Year);
        Assert.Equal(1995, Assert.Single(offered.Suggestions).Year);
    }

    // The update-available branch picks its notes through App.Settings, the WPF application
    // class, which cannot load on Linux; only the up-to-date and error branches run here.
    [Fact]
    public async Task AManifestOfTheRunningBuildIsUpToDate()
    {
        _stand.ServeRunningVersion();

        var result = await new UpdateCheckService().CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckResultKind.UpToDate, result.Kind);
    }

    [Fact]
    public async Task AMissingManifestIsANetworkErrorWithTheStatus()
    {
        File.Delete(_stand.VersionFile);

        var result = await new UpdateCheckService().CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckResultKind.NetworkError, result.Kind);
        Assert.Equal("HTTP 404", result.Message);
    }

    [Fact]
    public async Task OpenAiAnswersTheCatalogYearAndGenreAndListsOnlyChatModels()
    {
        var settings = new AppSettings { SelectedProvider = AiProvider.OpenAi, ApiKey = "sk-test" };
        IAiService ai = new YearLookupService().MakeAiService(settings);

        Assert.Equal(1995, await ai.LookupYearAsync("Children", "Robert Miles", "Dreamland", "Robert Miles - Children.mp3"));
        Assert.Equal("Dream Trance", await ai.LookupGenreAsync("Children", "Robert Miles", "Dreamland", "Robert Miles - Children.mp3"));
        Assert.Null(await ai.LookupYearAsync("Quiet Lanterns", "Nobody Known", null, "Nobody Known - Quiet Lanterns.mp3"));
        Assert.Equal(new[] { "gpt-4o", "gpt-4o-mini", "o1-mini", "o3-mini" }, await ai.FetchModelsAsync());
    }

    [Fact]
    public async Task OpenAiWithoutAKeyFailsBeforeAnyRequest()
    {
        IAiService ai = new OpenAiService(new AppSettings { SelectedProvider = AiProvider.OpenAi, ApiKey = "  " });
        var logged = _stand.Log.Count;

        await Assert.ThrowsAsync<AiException>(() => ai.LookupYearAsync("Children", "Robert Miles", null, "x.mp3"));
        Assert.Empty(await ai.FetchModelsAsync());
        Assert.DoesNotContain(_stand.Log.Skip(logged), line => line.Contains("openai.com"));
    }
}
