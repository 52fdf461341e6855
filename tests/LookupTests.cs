/*
 * Tests of YearLookupService with every online source switched off: a plausible year tag is taken
 * as it is, and the AI step runs against a small LM Studio-style server that the test starts on
 * 127.0.0.1 and that answers the year of the track named in the prompt it receives.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.Utilities;
using Xunit;

namespace DJMusicTagger.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so each test starts and closes its own listener.
/// </summary>
public sealed class LookupTests : IDisposable
{
    /// <summary>
    /// Titles the fake model knows; it answers any other title with "Unknown".
    /// </summary>
    private static readonly Dictionary<string, string> Years = new() { ["Strings of Life"] = "1987" };
    private readonly HttpListener _listener = new();
    private readonly string _endpoint;
    /// <summary>
    /// Set by a test so that chat requests answer with status 500.
    /// </summary>
    private bool _failChats;

    public LookupTests()
    {
        // Binding to port 0 lets the OS choose a free port; the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _endpoint = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_endpoint + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>/v1/models lists one model; a chat answers the year of the prompt's "Title:" line.</summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Default body for requests that are not POST, such as the model list.
            var answer = """{"data":[{"id":"local-model"}]}""";
            context.Response.StatusCode = 200;
            if (context.Request.HttpMethod == "POST")
            {
                using var body = JsonDocument.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                var prompt = body.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
                // Takes the text after the 7-character "Title: " prefix of the matching line; with
                // no such line the title is "", which is answered "Unknown".
                var title = prompt.Split('\n').FirstOrDefault(l => l.StartsWith("Title: "))?[7..] ?? "";
                // Any prompt containing lowercase "genre" is treated as the genre question and
                // gets "Techno", so a year prompt containing that word would get "Techno" too.
                var text = prompt.Contains("genre") ? "Techno" : Years.GetValueOrDefault(title, "Unknown");
                answer = JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = text } } } });
                // The request body is still read before the failure replaces the answer.
                if (_failChats) { context.Response.StatusCode = 500; answer = """{"error":"model crashed"}"""; }
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// All three online sources are off and LM Studio points at this listener; with confirmation
    /// off, the tests expect an AI answer in Year.
    /// </summary>
    private AppSettings Offline() => new()
    {
        UseMusicBrainz = false,
        UseSpotify = false,
        UseWikidata = false,
        SelectedProvider = AiProvider.LmStudio,
        Endpoint = _endpoint,
        AiYearNeedsConfirmation = false,
    };

    private static MusicFile Track(string title, int? year) =>
        new(Path.Combine(TestEnvironment.DataDirectory, $"Rhythim Is Rhythim - {title}.mp3"), title,
            "Rhythim Is Rhythim", "Innovator", year, "", 240, AudioFormat.Mp3);

    [Fact]
    public async Task APlausibleYearTagIsTakenAndAnImplausibleOneIsSearched()
    {
        var settings = Offline();
        // With the AI endpoint on a closed port, 1987 can come only from the tag, and the
        // implausible 1066 is left without a year.
        settings.Endpoint = "http://127.0.0.1:1";

        var tagged = await new YearLookupService().LookupYearAsync(Track("Strings of Life", 1987), settings);
        var implausible = await new YearLookupService().LookupYearAsync(Track("Strings of Life", 1066), settings);

        Assert.Equal((1987, "tag"), (tagged.Year, tagged.Source));
        Assert.Null(implausible.Year);
    }

    [Fact]
    public async Task TheLocalAiAnswersTheYearOfTheTrackInItsPrompt()
    {
        var settings = Offline();
        settings.EnableGenreLookup = true;

        // The known title gets 1987 with source "ai" and, because genre lookup is on, the genre
        // "Techno"; "Nowhere Song" gets "Unknown" and no year.
        var known = await new YearLookupService().LookupYearAsync(Track("Strings of Life", null), settings);
        var unknown = await new YearLookupService().LookupYearAsync(Track("Nowhere Song", null), settings);

        Assert.Equal((1987, "ai", "Techno"), (known.Year, known.Source, known.Genre));
        Assert.Null(unknown.Year);
    }

    [Fact]
    public async Task AFailingProviderGivesNoYearRatherThanAnError()
    {
        _failChats = true;

        var result = await new YearLookupService().LookupYearAsync(Track("Strings of Life", null), Offline());

        Assert.Null(result.Year);
        // A failed chat also yields no suggestions.
        Assert.Empty(result.Suggestions);
    }
}
