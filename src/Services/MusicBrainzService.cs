/*
 * Finds the earliest release year and a voted genre for a track title and artist by querying the
 * MusicBrainz web service. A public lookup checks a result cache, then shares one in-flight task
 * per key, so concurrent identical requests run a single search chain. Each search goes through a
 * per-instance rate slot and a retry loop for 503 and 429 responses, and any throttling pause
 * delays all later requests. The parsers filter the JSON recordings by artist tokens and take the
 * minimum year from the recording, release and release-group dates. When no year is found, up to
 * three release-group lookups and possibly a free-text search follow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Services;

/// <summary>
/// Ermittelt für Track + Artist über MusicBrainz das Jahr des ORIGINALS (älteste First-Release-Date),
/// damit Compilations/Remasters/Deluxe-Editionen nicht ein späteres Jahr liefern.
///
/// Ablauf:
/// 1) Exakte Suche recording:"&lt;Titel&gt;" AND artist:"&lt;Artist&gt;" (Artist = Primary-Artist des Credits).
/// 2) Treffer nach Artist-Tokens filtern; ältestes Jahr aus Recording-, Release- und Release-Group-Daten nehmen.
/// 3) Sonst bis zu drei Release-Groups der Treffer per Lookup /release-group/{mbid} prüfen.
/// 4) Ohne Jahr: Suche ohne Artist-Anker; liefert sie keine Recordings und hat der Titel kein
///    Versions-Suffix, folgt eine Freitext-Suche mit demselben Release-Group-Fallback.
/// 5) Sonst null → Aufrufer behält das bestehende Jahr.
/// </summary>
public sealed class MusicBrainzService
{
    /// <summary>
    /// Recording search endpoint; release-group lookups build their own URL on the same host.
    /// </summary>
    private const string BaseUrl = "https://musicbrainz.org/ws/2/recording";
    private const string UserAgent = "DJMusicTagger/1.0 (contact.example)";

    /// <summary>Maximale Versuche pro Anfrage bei 503/429.</summary>
    private const int MaxAttempts = 4;

    /// <summary>Obergrenze der Wartezeit in Sekunden.</summary>
    private const double MaxPauseSeconds = 30.0;

    /// <summary>Mindest-Vote-Anzahl für ein Genre-Tag.</summary>
    private const int MinGenreVotes = 3;

    /// <summary>Trefferanzahl pro Suche.</summary>
    private const int SearchLimit = 100;

    /// <summary>
    /// Minimum spacing between request start times, handed out by AcquireRateSlotAsync.
    /// </summary>
    private static readonly TimeSpan RateLimitInterval = TimeSpan.FromSeconds(1.1);
    /// <summary>
    /// Static, so every instance sends through one client, while the rate-slot state below belongs
    /// to each instance.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();

    private readonly object _rateLock = new();
    /// <summary>
    /// Earliest start time for the next request, guarded by _rateLock; MinValue lets the first
    /// request start at once.
    /// </summary>
    private DateTime _nextSlotUtc = DateTime.MinValue;
    /// <summary>
    /// Holds only results that have a year, so lookups that found no year are asked again next
    /// time.
    /// </summary>
    private readonly ConcurrentDictionary<string, MbResult> _cache = new();

    // Request-Koaleszenz: Suchschlüssel → geteilte Task. Gleichzeitige identische Lookups starten
    // genau einen Hauptpfad (LookupUncachedAsync) und warten alle auf das geteilte Ergebnis.
    private readonly ConcurrentDictionary<string, Lazy<Task<MbResult>>> _inFlight = new();

    public MusicBrainzService()
    {
    }

    /// <summary>
    /// Weak is true only when a year came from recordings that matched a single artist token,
    /// although the expected artist had two or more tokens.
    /// </summary>
    public readonly record struct MbResult(int? Year, string? Genre, bool Weak);

    /// <summary>
    /// Data is null whenever no usable 200 response was read; callers treat that as no match.
    /// </summary>
    private readonly record struct Fetched(HttpStatusCode? Status, byte[]? Data);

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });

        // A timeout makes SendAsync throw, and GetWithRetryAsync turns that into a
        // NetworkException.
        client.Timeout = TimeSpan.FromSeconds(10);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>Reserviert den nächsten freien Anfrage-Slot und wartet bis dahin.</summary>
    private async Task AcquireRateSlotAsync()
    {
        // Slots are reserved under the lock but awaited outside it, so waiting callers do not
        // block each other. For example, three calls at t=0 get slots 0, 1.1 and 2.2 s.
        var now = DateTime.UtcNow;
        DateTime slot;
        lock (_rateLock)
        {
            if (now >= _nextSlotUtc)
            {
                slot = now;
                _nextSlotUtc = now + RateLimitInterval;
            }
            else
            {
                slot = _nextSlotUtc;
                _nextSlotUtc += RateLimitInterval;
            }
        }

        // Recomputed against the current clock, because time passes between reading now and
        // leaving the lock.
        var wait = slot - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait);
    }

    /// <summary>Verschiebt den nächsten Slot für alle Anfragen um die angegebene Pause.</summary>
    private void PauseAllRequests(TimeSpan pause)
    {
        lock (_rateLock)
        {
            // Only pushes the next slot later and never earlier, so an already queued longer pause
            // survives a shorter one.
            var until = DateTime.UtcNow + pause;
            if (until > _nextSlotUtc)
                _nextSlotUtc = until;
        }
    }

    private static string CacheKey(string title, string artist)
    {
        // Both parts are compacted, so inputs that compact to the same text share one cache and
        // in-flight entry.
        return ArtistParser.CompactForMatching(title) + "|" + ArtistParser.CompactForMatching(artist);
    }

    /// <summary>
    /// Jahr/Genre-Tupel der Suche – Komfortfassung für Aufrufer, die das Weak-Signal nicht brauchen.
    /// </summary>
    public async Task<(int? Year, string? Genre)> LookupInfoAsync(string title, string artist, string album)
    {
        // Drops the Weak flag but shares the same cache and coalescing as LookupDetailedAsync.
        var result = await LookupDetailedAsync(title, artist, album);
        return (result.Year, result.Genre);
    }

    /// <summary>
    /// Jahr + Genre des ORIGINALS inkl. Weak-Markierung.
    /// <paramref name="validateAgainst"/>: optionaler Artist, gegen den die Treffer statt gegen
    /// <paramref name="artist"/> geprüft werden; er ist Teil des Cache-Keys.
    /// </summary>
    public async Task<MbResult> LookupDetailedAsync(
        string title,
        string artist,
        string album,
        string? validateAgainst = null)
    {
        // A blank title returns an empty result without touching the cache or the network.
        if (string.IsNullOrWhiteSpace(title)) return new MbResult(null, null, false);

        // validateAgainst is part of the key, so the same title and artist checked against
        // different artists are cached separately.
        var key = CacheKey(title, artist ?? "") + "|" + ArtistParser.CompactForMatching(validateAgainst ?? "");

        if (_cache.TryGetValue(key, out var cached))
        {
            DebugLogger.Shared.Log($"CACHE (MB): '{title}' – '{artist}' → Jahr {cached.Year}", DebugLogger.Level.Api);
            return cached;
        }

        // Lazy's default thread-safe mode runs the factory once. If two threads race in GetOrAdd,
        // only the stored Lazy is evaluated, so only one LookupUncachedAsync starts.
        var inFlight = _inFlight.GetOrAdd(key,
            _ => new Lazy<Task<MbResult>>(() => LookupUncachedAsync(title, artist ?? "", validateAgainst)));

        try
        {
            // Every waiter awaits the same task; a NetworkException thrown by the search reaches
            // all of them.
            var result = await inFlight.Value;

            // Nur Treffer mit Jahr werden gecacht, damit ein späterer Lauf erneut anfragt.
            if (result.Year.HasValue)
                _cache[key] = result;

            return result;
        }
        finally
        {
            // Each waiter removes the key when it finishes, while it still holds this lookup and
            // not a newer one, so a later call either hits the cache or starts a fresh lookup.
            _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<MbResult>>>(key, inFlight));
        }
    }

    private async Task<MbResult> LookupUncachedAsync(string title, string artist, string? validateAgainst = null)
    {
        // Hits are checked against validateAgainst if it is given, but the query itself still uses
        // artist.
        var validationArtist = string.IsNullOrWhiteSpace(validateAgainst) ? artist : validateAgainst!;
        var expectedArtist = string.IsNullOrWhiteSpace(validationArtist) ? null : validationArtist;
        var queryArtist = string.IsNullOrWhiteSpace(artist) ? null : artist;

        var fallbackCandidate = new MbResult(null, null, false);
        if (queryArtist is not null)
        {
            // The anchored query uses only the primary credited artist, while filtering still uses
            // the full validation artist.
            var primaryArtist = ArtistParser.PrimaryOrSelf(queryArtist);
            var candidate = await PerformLookupAsync(title, primaryArtist, expectedArtist, allowFreeText: false);
            // A year from the anchored search ends the lookup; a genre alone is kept for later and
            // does not stop the search.
            if (candidate.Year is not null) return candidate;
            if (candidate.Genre is not null) fallbackCandidate = candidate;
        }

        // The second search has no artist anchor, and only this pass may fall through to the
        // free-text query.
        var freeTextCandidate = await PerformLookupAsync(title, null, expectedArtist, allowFreeText: true);
        if (freeTextCandidate.Year is not null)
        {
            // Die zweite Suche bestätigt das Jahr, ersetzt aber nicht das Genre des ersten Pfads.
            if (freeTextCandidate.Genre is null && fallbackCandidate.Genre is not null)
                freeTextCandidate = freeTextCandidate with { Genre = fallbackCandidate.Genre };
            return freeTextCandidate;
        }
        // If neither search found a year, the anchored search's genre wins when the second search
        // found none; otherwise the second search's result is returned.
        if (fallbackCandidate.Genre is not null && freeTextCandidate.Genre is null) return fallbackCandidate;
        return freeTextCandidate;
    }

    private static List<string> CreditNames(JsonElement recording)
    {
        var names = new List<string>();
        // A missing or non-array credit list gives an empty list, which MatchedTokenCount scores
        // as 0.
        if (!recording.TryGetProperty("artist-credit", out var credits) || credits.ValueKind != JsonValueKind.Array)
            return names;

        foreach (var credit in credits.EnumerateArray())
        {
            // Both the credited name and the artist's own name are added, so a token can match
            // either form.
            if (credit.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                names.Add(ArtistParser.CompactForMatching(name.GetString()!));

            if (credit.TryGetProperty("artist", out var artist) && artist.ValueKind == JsonValueKind.Object &&
                artist.TryGetProperty("name", out var artistName) && artistName.ValueKind == JsonValueKind.String)
                names.Add(ArtistParser.CompactForMatching(artistName.GetString()!));
        }
        return names;
    }

    private static int MatchedTokenCount(JsonElement recording, IReadOnlyList<string> tokens)
    {
        var names = CreditNames(recording);
        if (names.Count == 0) return 0;
        // Tokens are matched as substrings of all names joined together, so a token may also match
        // across the boundary between two adjacent names.
        var joined = string.Concat(names);
        return tokens.Count(t => joined.Contains(t));
    }

    /// <summary>
    /// Filtert Recordings nach Artist-Tokens. Bei mehreren Tokens reichen zwei Treffer; greift nur
    /// der Ein-Token-Fallback, wird das Ergebnis als Weak markiert.
    /// </summary>
    private static (List<JsonElement> Recordings, bool Weak) FilterByArtistScored(List<JsonElement> recordings, string? expectedArtist)
    {
        // With no expected artist, or no tokens from it, every recording passes unchanged and
        // nothing is marked weak.
        if (string.IsNullOrWhiteSpace(expectedArtist)) return (recordings, false);

        var tokens = ArtistParser.Tokens(expectedArtist);
        if (tokens.Count == 0) return (recordings, false);

        var scored = recordings.Select(r => (Recording: r, Score: MatchedTokenCount(r, tokens))).ToList();

        // With two tokens, scores of 2, 1 and 0 keep only the score-2 recording; scores of 1 and 0
        // keep the score-1 recording and set Weak. The result list can be empty.
        if (tokens.Count >= 2)
        {
            var strong = scored.Where(x => x.Score >= 2).Select(x => x.Recording).ToList();
            if (strong.Count > 0) return (strong, false);
            return (scored.Where(x => x.Score >= 1).Select(x => x.Recording).ToList(), true);
        }

        // A single token needs one match and never sets Weak, because there is no stronger rule to
        // fall back from.
        return (scored.Where(x => x.Score >= 1).Select(x => x.Recording).ToList(), false);
    }

    private async Task<MbResult> PerformLookupAsync(
        string title,
        string? queryArtist,
        string? expectedArtist,
        bool allowFreeText)
    {
        var url = BuildUrl(title, queryArtist);
        if (url is null) return new MbResult(null, null, false);

        // A NetworkException from the fetch is not caught here and propagates out of the lookup.
        var fetched = await GetWithRetryAsync(url, $"Suche '{title}'");
        if (fetched.Data is null) return new MbResult(null, null, false);
        var data = fetched.Data;

        // If ParseInfo finds a year, the release-group and free-text steps are skipped.
        var result = ParseInfo(data, expectedArtist);
        if (result.Year is not null) return result;

        // Counts recordings before the artist filter, so a nonzero count means the service
        // returned hits, even if none matched the artist.
        var recordingCount = CountRecordings(data);
        var releaseGroupMbids = ExtractReleaseGroupMbids(data, expectedArtist);
        DebugLogger.Shared.Log(
            $"MB Suche: {recordingCount} Recordings | {(string.IsNullOrEmpty(url.Query) ? "–" : url.Query)}",
            DebugLogger.Level.Api);

        // Each release-group lookup costs its own rate-limited request, so at most three are
        // tried, in the order they first appeared.
        foreach (var releaseGroupMbid in releaseGroupMbids.Take(3))
        {
            var year = await TryLookupReleaseGroupYearAsync(releaseGroupMbid);
            if (year is not null)
            {
                DebugLogger.Shared.Log($"MB RG {releaseGroupMbid}: Jahr {year}", DebugLogger.Level.Api);
                // The Weak flag stays false here, because ParseInfo sets it only when it found a
                // year.
                return result with { Year = year };
            }
            DebugLogger.Shared.Log($"MB RG {releaseGroupMbid}: kein Jahr", DebugLogger.Level.Api);
        }

        if (!allowFreeText) return result;

        var hasSuffix = TitleCleaner.HasKnownSuffix(title);
        if (hasSuffix)
            DebugLogger.Shared.Log($"MB Freitext übersprungen (Versions-Suffix erkannt) | {title}", DebugLogger.Level.Api);
        // The free-text query runs only when the recording search returned no recordings at all
        // and the title has no known version suffix.
        if (recordingCount != 0 || hasSuffix) return result;

        // queryArtist is null on the path that allows free text, so this query is just the quoted
        // title.
        var freeTextUrl = BuildFreeTextUrl(title, queryArtist);
        if (freeTextUrl is null) return result;

        var info = await GetWithRetryAsync(freeTextUrl, $"Freitext '{title}'");
        if (info.Data is null) return result;

        var freeTextResult = ParseInfo(info.Data, expectedArtist);
        var freeTextCount = CountRecordings(info.Data);
        DebugLogger.Shared.Log($"MB Freitext: {freeTextCount} Recordings", DebugLogger.Level.Api);
        if (freeTextResult.Year is not null) return freeTextResult;

        foreach (var releaseGroupMbid in ExtractReleaseGroupMbids(info.Data, expectedArtist).Take(3))
        {
            var year = await TryLookupReleaseGroupYearAsync(releaseGroupMbid);
            if (year is not null)
            {
                DebugLogger.Shared.Log($"MB Freitext-RG {releaseGroupMbid}: Jahr {year}", DebugLogger.Level.Api);
                return freeTextResult with { Year = year };
            }
        }

        return freeTextResult;
    }

    private async Task<Fetched> GetWithRetryAsync(Uri url, string what)
    {
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // Every attempt, including each retry, waits for its own rate slot, and that wait also
            // honours any pause set by PauseAllRequests.
            await AcquireRateSlotAsync();

            HttpResponseMessage response;
            try
            {
                response = await FetchAsync(url);
            }
            catch (Exception ex)
            {
                DebugLogger.Shared.Log($"MB Netzwerkfehler ({what}): {ex.GetType().Name}: {ex.Message}", DebugLogger.Level.Error);
                // Network failures and timeouts are not retried. They are raised as a
                // NetworkException so callers can tell them apart from "no match".
                throw new NetworkException(ex.Message);
            }

            using (response)
            {
                // Only 200 counts as success; any other status, including other 2xx codes, returns
                // no data.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    return new Fetched(response.StatusCode, bytes);
                }

                var code = (int)response.StatusCode;
                // Statuses other than 503 and 429 (for example 404 or 400) are treated as no match
                // without retrying.
                if (code != (int)HttpStatusCode.ServiceUnavailable && code != (int)HttpStatusCode.TooManyRequests)
                {
                    DebugLogger.Shared.Log($"MB HTTP {code} ({what})", DebugLogger.Level.Error);
                    return new Fetched(response.StatusCode, null);
                }

                if (attempt == MaxAttempts)
                {
                    DebugLogger.Shared.Log($"MB HTTP {code} ({what}): nach {MaxAttempts} Versuchen aufgegeben → als kein Treffer behandelt", DebugLogger.Level.Error);
                    return new Fetched(response.StatusCode, null);
                }

                // Exponential backoff gives 2, 4 and 8 s after attempts 1 to 3, capped at 30 s. A
                // Retry-After of at least 1 s replaces it, also capped, so Retry-After 60 gives 30
                // s.
                var pause = Math.Min(MaxPauseSeconds, Math.Pow(2, attempt));
                var retryAfter = ReadRetryAfterSeconds(response);
                if (retryAfter is double seconds && seconds >= 1)
                    pause = Math.Min(MaxPauseSeconds, seconds);

                DebugLogger.Shared.Log($"MB HTTP {code} ({what}): Pause {pause:0.#}s, Versuch {attempt + 1}/{MaxAttempts}", DebugLogger.Level.Error);
                // The pause is not awaited here; it moves the shared slot, so the next
                // AcquireRateSlotAsync waits and so do all other requests.
                PauseAllRequests(TimeSpan.FromSeconds(pause));
            }
        }

        return new Fetched(null, null);
    }

    private static double? ReadRetryAfterSeconds(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null) return null;

        if (retryAfter.Delta is TimeSpan delta)
            return delta.TotalSeconds;

        // A date form becomes seconds from now; a past date gives a negative value, which the
        // caller ignores because it is below 1.
        if (retryAfter.Date is DateTimeOffset date)
            return (date - DateTimeOffset.UtcNow).TotalSeconds;

        return null;
    }

    private static async Task<HttpResponseMessage> FetchAsync(Uri url)
    {
        // The request is disposed once SendAsync returns; the caller owns the response and
        // disposes it.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        return await HttpClient.SendAsync(request);
    }

    /// <summary>Per-RG Year-Lookup über /release-group/{mbid}.</summary>
    /// <returns>Jahr oder null wenn MusicBrainz keines zurückgab.</returns>
    private async Task<int?> TryLookupReleaseGroupYearAsync(string mbid)
    {
        // A malformed id gives no URI, and the method then returns null without sending a request.
        var url = TryCreateUri($"https://musicbrainz.org/ws/2/release-group/{mbid}?fmt=json");
        if (url is null) return null;

        try
        {
            // Network errors, JSON errors and missing dates all end as null, so a failed
            // release-group lookup never ends the calling search.
            var fetched = await GetWithRetryAsync(url, $"Release-Group {mbid}");
            if (fetched.Data is null) return null;

            using var doc = JsonDocument.Parse(fetched.Data);
            if (doc.RootElement.TryGetProperty("first-release-date", out var date) && date.ValueKind == JsonValueKind.String)
                return DecadeCalculator.ParseYear(date.GetString() ?? "");
        }
        catch (NetworkException)
        {
        }
        catch
        {
        }
        return null;
    }

    private static Uri? BuildUrl(string title, string? artist)
    {
        // Builds a field query; for title Intro and artist X it is recording:"Intro" AND
        // artist:"X", and the whole string is URL-escaped once.
        var parts = new List<string> { $"recording:\"{title}\"" };
        if (!string.IsNullOrEmpty(artist))
            parts.Add($"AND artist:\"{artist}\"");
        var query = string.Join(" ", parts);
        return TryCreateUri($"{BaseUrl}?query={Uri.EscapeDataString(query)}&fmt=json&limit={SearchLimit}");
    }

    private static Uri? BuildFreeTextUrl(string title, string? artist)
    {
        // Unlike BuildUrl, the title has no recording field, so the service matches it against its
        // default search fields.
        var parts = new List<string> { $"\"{title}\"" };
        if (!string.IsNullOrEmpty(artist))
            parts.Add($"AND artist:\"{artist}\"");
        var query = string.Join(" ", parts);
        return TryCreateUri($"{BaseUrl}?query={Uri.EscapeDataString(query)}&fmt=json&limit={SearchLimit}");
    }

    private static Uri? TryCreateUri(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
    }

    private static MbResult ParseInfo(byte[] data, string? expectedArtist)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            if (!doc.RootElement.TryGetProperty("recordings", out var recordingsElement) ||
                recordingsElement.ValueKind != JsonValueKind.Array)
                return new MbResult(null, null, false);

            // The same artist filter used for release-group extraction is applied, so both steps
            // judge the same recordings.
            var (recordings, weak) = FilterByArtistScored(recordingsElement.EnumerateArray().ToList(), expectedArtist);
            if (recordings.Count == 0) return new MbResult(null, null, false);

            var years = new List<int>();
            var tagVotes = new Dictionary<string, int>();

            foreach (var recording in recordings)
            {
                if (recording.TryGetProperty("first-release-date", out var firstDate) && firstDate.ValueKind == JsonValueKind.String)
                {
                    var year = DecadeCalculator.ParseYear(firstDate.GetString() ?? "");
                    if (year.HasValue) years.Add(year.Value);
                }

                if (recording.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
                {
                    foreach (var tag in tags.EnumerateArray())
                    {
                        if (tag.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String &&
                            tag.TryGetProperty("count", out var count) && count.ValueKind == JsonValueKind.Number)
                        {
                            var tagName = name.GetString()!;
                            // Votes for the same tag name add up across all kept recordings;
                            // counts of 2 and 2 for one tag give 4.
                            tagVotes[tagName] = tagVotes.GetValueOrDefault(tagName) + count.GetInt32();
                        }
                    }
                }

                if (recording.TryGetProperty("releases", out var releases) && releases.ValueKind == JsonValueKind.Array)
                {
                    foreach (var release in releases.EnumerateArray())
                    {
                        if (release.TryGetProperty("date", out var date) && date.ValueKind == JsonValueKind.String)
                        {
                            var year = DecadeCalculator.ParseYear(date.GetString() ?? "");
                            if (year.HasValue) years.Add(year.Value);
                        }

                        if (release.TryGetProperty("release-group", out var group) && group.ValueKind == JsonValueKind.Object &&
                            group.TryGetProperty("first-release-date", out var groupDate) && groupDate.ValueKind == JsonValueKind.String)
                        {
                            var year = DecadeCalculator.ParseYear(groupDate.GetString() ?? "");
                            if (year.HasValue) years.Add(year.Value);
                        }
                    }
                }
            }

            // Takes the minimum over every recording, release and release-group date, so dates of
            // 2012, 2005 and 1998 give 1998, the original rather than a reissue.
            int? earliest = years.Count > 0 ? years.Min() : null;

            string? genre = null;
            if (tagVotes.Count > 0)
            {
                // Only names that GenreText accepts as genres compete. The highest total must
                // reach MinGenreVotes (3), so a top total of 2 gives no genre.
                var best = tagVotes
                    .Where(kv => GenreText.IsMusicalGenre(kv.Key))
                    .OrderByDescending(kv => kv.Value)
                    .FirstOrDefault();
                // An empty filtered set yields a default pair whose Key is null, which this check
                // rejects.
                if (best.Key != null && best.Value >= MinGenreVotes)
                    genre = best.Key;
            }

            return new MbResult(earliest, genre, weak && earliest.HasValue);
        }
        catch
        {
            // Any parse failure is treated as an empty result rather than an error.
            return new MbResult(null, null, false);
        }
    }

    private static int CountRecordings(byte[] data)
    {
        try
        {
            using var doc = JsonDocument.Parse(data);
            if (doc.RootElement.TryGetProperty("recordings", out var recordings) && recordings.ValueKind == JsonValueKind.Array)
                return recordings.GetArrayLength();
        }
        catch
        {
        }
        return 0;
    }

    private static List<string> ExtractReleaseGroupMbids(byte[] data, string? expectedArtist)
    {
        var mbids = new List<string>();
        var seen = new HashSet<string>();
        try
        {
            using var doc = JsonDocument.Parse(data);
            if (!doc.RootElement.TryGetProperty("recordings", out var recordings) || recordings.ValueKind != JsonValueKind.Array)
                return mbids;

            foreach (var recording in FilterByArtistScored(recordings.EnumerateArray().ToList(), expectedArtist).Recordings)
            {
                if (!recording.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var release in releases.EnumerateArray())
                {
                    if (release.TryGetProperty("release-group", out var group) && group.ValueKind == JsonValueKind.Object &&
                        group.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    {
                        var mbid = id.GetString()!;
                        // The HashSet removes duplicate release groups shared by several releases,
                        // and the list keeps first-seen order for the Take(3) in
                        // PerformLookupAsync.
                        if (seen.Add(mbid))
                            mbids.Add(mbid);
                    }
                }
            }
        }
        catch
        {
        }
        // A parse failure returns whatever ids were collected before it, and possibly none.
        return mbids;
    }
}
