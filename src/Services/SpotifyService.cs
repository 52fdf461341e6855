/*
 * Resolves a release year and genre for a title and artist pair through the catalogue's Web API,
 * using a client-credentials token. LookupInfoAsync first checks a per-instance result cache keyed
 * on the compacted title and artist. On a miss it joins or starts a shared Lazy task in _inFlight,
 * so concurrent callers for the same key await a single lookup. That lookup reuses or fetches a
 * token, searches for the top track, takes the year from its album release date and fetches the
 * first artist's first genre. Every GET goes through FetchAsync, which honours and extends a
 * shared pause deadline set from HTTP 429 responses, and most failures are logged and returned as
 * null.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Services;

public sealed class SpotifyService
{
    /// <summary>
    /// One static client is shared by all instances; its 10-second timeout turns a hung request
    /// into an exception, which FetchAsync and FetchNewTokenAsync catch, log and return as null.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Lets only one token fetch run at a time; GetTokenAsync checks the cache again after
    /// entering, so callers that were waiting reuse the token the first caller just stored.
    /// </summary>
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);
    private string? _cachedToken;
    /// <summary>"id:secret" of the credentials the cached token was fetched with.</summary>
    private string? _cachedTokenCredentials;
    /// <summary>
    /// FetchNewTokenAsync sets this 60 seconds before the real expiry; MinValue makes the very
    /// first call fetch a token.
    /// </summary>
    private DateTime _tokenExpiryUtc = DateTime.MinValue;
    private const string TokenUrl = "https://accounts.spotify.com/api/token";
    private const string ApiUrl = "https://api.spotify.com/v1";
    /// <summary>
    /// Upper bound for sleeping through a rate-limit pause: shorter remaining pauses are waited
    /// out, longer ones make the request be skipped.
    /// </summary>
    private const double MaxWaitSeconds = 30;

    /// <summary>
    /// Shared by all lookups on this instance; FetchAsync only ever moves it later.
    /// </summary>
    private DateTime _pausedUntilUtc = DateTime.MinValue;
    private readonly object _pauseLock = new();
    /// <summary>
    /// LookupWithFallbackAsync reads this so it does not spend a second search while a rate-limit
    /// pause is active.
    /// </summary>
    private bool IsPaused => DateTime.UtcNow < _pausedUntilUtc;

    /// <summary>
    /// Returns true once no pause remains or after sleeping through it, and false when the
    /// remainder exceeds MaxWaitSeconds. With 12 s left it delays 12 s and returns true; with 45 s
    /// left it logs and returns false, so FetchAsync returns null without sending.
    /// </summary>
    private async Task<bool> WaitForPauseAsync(string context)
    {
        var wait = (_pausedUntilUtc - DateTime.UtcNow).TotalSeconds;
        if (wait <= 0) return true;
        if (wait <= MaxWaitSeconds)
        {
            // Drosseln: auf Ende der Rate-Limit-Sperre warten, bevor der Request abgesetzt wird.
            await Task.Delay(TimeSpan.FromSeconds(wait));
            return true;
        }

        DebugLogger.Shared.Log($"Spotify {context}: pausiert noch {wait:0}s (Rate-Limit) → übersprungen", DebugLogger.Level.Error);
        return false;
    }

    /// <summary>
    /// Holds only results that carry a year (see LookupInfoAsync); null or year-less results are
    /// never stored, so they are looked up again on the next call.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int? Year, string? Genre)> _cache = new();
    /// <summary>
    /// Lazy keeps GetOrAdd's factory harmless: if two callers race and two Lazy objects get built,
    /// both receive the stored one, and only its Value is awaited, so LookupWithFallbackAsync
    /// starts once per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<(int? Year, string? Genre)?>>> _inFlight = new();

    /// <summary>
    /// Both parts go through ArtistParser.CompactForMatching, so inputs that compact to the same
    /// text share one cache and in-flight entry; a null artist counts as empty.
    /// </summary>
    private static string CacheKey(string title, string artist) =>
        ArtistParser.CompactForMatching(title) + "|" + ArtistParser.CompactForMatching(artist ?? "");

    /// <summary>
    /// Both credentials are required. A cached result is returned directly; otherwise the caller
    /// awaits the shared in-flight task. Null means nothing was found, while a returned tuple can
    /// still hold a null year or genre.
    /// </summary>
    public async Task<(int? Year, string? Genre)?> LookupInfoAsync(string title, string artist, string? clientId, string? clientSecret)
    {
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
        {
            DebugLogger.Shared.Log("Spotify: kein Client-ID/Secret hinterlegt, Lookup übersprungen", DebugLogger.Level.Error);
            return null;
        }

        var key = CacheKey(title, artist);
        if (_cache.TryGetValue(key, out var cached))
        {
            DebugLogger.Shared.Log($"CACHE (Spotify): '{title}' – '{artist}' → Jahr {cached.Year}", DebugLogger.Level.Api);
            return cached;
        }

        // Joins a running lookup for this key or starts one; when joining, the search uses the
        // title and artist of the caller that started it.
        var inFlight = _inFlight.GetOrAdd(key, _ => new Lazy<Task<(int? Year, string? Genre)?>>(() => LookupWithFallbackAsync(title, artist, clientId, clientSecret)));
        try
        {
            var result = await inFlight.Value;
            // A result with a genre but no year is returned but not cached, so a later call tries
            // again.
            if (result is { Year: not null } value)
                _cache[key] = value;
            return result;
        }
        finally
        {
            // Each awaiting caller's finally removes the entry only while it still holds this
            // lookup: the first removes it, later ones leave a newer lookup for the key in place.
            // Once a lookup has finished, the next call therefore hits the cache or starts a
            // fresh lookup, also after a null result.
            _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<(int? Year, string? Genre)?>>>(key, inFlight));
        }
    }

    // Suche zuerst mit dem vollen (ggf. verketteten) Artist-String. Erst wenn gar keine Jahreszahl
    // kommt, wird (sparsamkeitshalber) nur mit dem ersten Interpreten ein zweiter Versuch unternommen.
    private async Task<(int? Year, string? Genre)?> LookupWithFallbackAsync(string title, string? artist, string clientId, string clientSecret)
    {
        var result = await LookupOnceAsync(title, artist, clientId, clientSecret);
        if (result is { Year: not null })
            return result;

        // PrimaryArtist is called only for non-blank artists; the second attempt is also skipped
        // while a rate-limit pause is running.
        var first = string.IsNullOrWhiteSpace(artist) ? null : ArtistParser.PrimaryArtist(artist!);
        if (first != null && !IsPaused)
        {
            DebugLogger.Shared.Log($"Spotify: erneuter Versuch nur mit erstem Interpreten '{first}'", DebugLogger.Level.Api);
            var retry = await LookupOnceAsync(title, first, clientId, clientSecret);
            if (retry is { Year: not null })
                return retry;
            // A retry result without a year still replaces the first result, as it may carry a
            // genre; a null retry falls back to the first result.
            return retry ?? result;
        }
        return result;
    }

    /// <summary>
    /// Makes one search attempt: token, top track, then the genre of that track's first artist. It
    /// returns null if there is no token or no track; a track without an artist id yields a null
    /// genre.
    /// </summary>
    private async Task<(int? Year, string? Genre)?> LookupOnceAsync(string title, string? artist, string clientId, string clientSecret)
    {
        var token = await GetTokenAsync(clientId, clientSecret);
        if (token == null)
        {
            // Fehlgrund wurde über DebugLogger.Shared protokolliert, direkt vom HTTP-Schritt (Status, Statuscode etc.).
            DebugLogger.Shared.Log($"Spotify: kein Access-Token erhalten (siehe vorherige Fehlermeldung)", DebugLogger.Level.Error);
            return null;
        }

        var track = await SearchTrackAsync(title, artist, token);
        if (track == null)
        {
            DebugLogger.Shared.Log($"Spotify: kein Track-Treffer für '{title}' – '{artist}'", DebugLogger.Level.Api);
            return null;
        }

        if (track is { ArtistId: { } artistId })
        {
            var genre = await FetchArtistGenreAsync(artistId, token);
            return (track.Value.Year, genre);
        }

        return (track.Value.Year, null);
    }

    /// <summary>Nur für den Einstellungs-Test: holt ein Access-Token.</summary>
    public async Task<bool> TestConnectionAsync(string clientId, string clientSecret)
        => await GetTokenAsync(clientId, clientSecret) != null;

    /// <summary>
    /// Checks twice: a fast path without the semaphore, then again inside it, so callers that
    /// waited do not fetch a second token. A token fetched with other credentials is not reused.
    /// </summary>
    private async Task<string?> GetTokenAsync(string clientId, string clientSecret)
    {
        var credentials = clientId + ":" + clientSecret;
        if (_cachedToken != null && _cachedTokenCredentials == credentials && DateTime.UtcNow < _tokenExpiryUtc)
            return _cachedToken;

        await _tokenSemaphore.WaitAsync();
        try
        {
            if (_cachedToken != null && _cachedTokenCredentials == credentials && DateTime.UtcNow < _tokenExpiryUtc)
                return _cachedToken;
            return await FetchNewTokenAsync(clientId, clientSecret);
        }
        finally
        {
            _tokenSemaphore.Release();
        }
    }

    /// <summary>
    /// Client-credentials grant: a Basic header holding base64 of "id:secret" plus a form body. On
    /// 200 it needs a string access_token and a numeric expires_in, else it returns null; on
    /// success it stores both for GetTokenAsync.
    /// </summary>
    private async Task<string?> FetchNewTokenAsync(string clientId, string clientSecret)
    {
        try
        {
            var credentials = clientId + ":" + clientSecret;
            var basic = Encoding.UTF8.GetBytes(credentials);
            using var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(basic));
            request.Content = new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");

            using var response = await HttpClient.SendAsync(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var body = "";
                // The error body is read on a best-effort basis, only for the log line.
                try { body = await response.Content.ReadAsStringAsync(); } catch { }
                var quotaHint = response.StatusCode == HttpStatusCode.TooManyRequests ? " (Rate-Limit/Quota erreicht)" : "";
                DebugLogger.Shared.Log($"Spotify Token-Anfrage fehlgeschlagen: HTTP {(int)response.StatusCode}{quotaHint} — {body}", DebugLogger.Level.Error);
                return null;
            }

            using var json = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            if (!json.RootElement.TryGetProperty("access_token", out var tokenEl) ||
                tokenEl.ValueKind != JsonValueKind.String)
            {
                DebugLogger.Shared.Log("Spotify Token-Antwort ohne access_token-Feld", DebugLogger.Level.Error);
                return null;
            }
            if (!json.RootElement.TryGetProperty("expires_in", out var expiresEl) || expiresEl.ValueKind != JsonValueKind.Number)
            {
                DebugLogger.Shared.Log("Spotify Token-Antwort ohne expires_in-Feld", DebugLogger.Level.Error);
                return null;
            }

            var token = tokenEl.GetString()!;
            var expiresInSeconds = expiresEl.GetInt32();
            _cachedToken = token;
            _cachedTokenCredentials = credentials;
            // Renews a minute early: expires_in 3600 keeps the token for 3540 seconds. A value
            // below 60 gives an expiry already past, so the next call fetches again.
            _tokenExpiryUtc = DateTime.UtcNow.AddSeconds(expiresInSeconds - 60);
            return token;
        }
        catch (Exception ex)
        {
            DebugLogger.Shared.Log($"Spotify Token-Anfrage: Ausnahme — {ex.GetType().Name}: {ex.Message}", DebugLogger.Level.Error);
            return null;
        }
    }

    private readonly record struct TrackData(int? Year, string? ArtistId);
    /// <summary>
    /// Returns null when the URL, request, tracks object, items array or first hit is missing. A
    /// missing release date or artist id only leaves that field null.
    /// </summary>
    private async Task<TrackData?> SearchTrackAsync(string title, string? artist, string token)
    {
        // Title and artist go into the field-filtered query as they are; the whole query is then
        // escaped as one data string for the URL.
        var query = string.IsNullOrWhiteSpace(artist)
            ? "track:" + title
            : "track:" + title + " artist:" + artist;

        var url = TryCreateUri($"{ApiUrl}/search?q={Uri.EscapeDataString(query)}&type=track&limit=1");
        if (url == null)
        {
            DebugLogger.Shared.Log($"Spotify: ungültige Such-URL für Query '{query}'", DebugLogger.Level.Error);
            return null;
        }

        var body = await FetchAsync(url, token, "Suche");
        if (body == null)
            return null;

        try
        {
            using var json = JsonDocument.Parse(body);
            if (!json.RootElement.TryGetProperty("tracks", out var tracks) ||
                tracks.ValueKind != JsonValueKind.Object)
            {
                DebugLogger.Shared.Log($"Spotify Suche: Antwort ohne 'tracks'-Feld für Query '{query}'", DebugLogger.Level.Error);
                return null;
            }
            if (!tracks.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                DebugLogger.Shared.Log($"Spotify Suche: Antwort ohne 'items'-Array für Query '{query}'", DebugLogger.Level.Error);
                return null;
            }
            if (items.GetArrayLength() == 0)
            {
                DebugLogger.Shared.Log($"Spotify Suche: 0 Treffer für Query '{query}'", DebugLogger.Level.Api);
                return null;
            }

            // The request uses limit=1, so only the top hit is read.
            var track = items[0];
            int? year = null;
            if (track.TryGetProperty("album", out var album) && album.ValueKind == JsonValueKind.Object &&
                album.TryGetProperty("release_date", out var date) && date.ValueKind == JsonValueKind.String)
            {
                year = ParseYear(date.GetString() ?? "");
            }

            string? artistId = null;
            if (track.TryGetProperty("artists", out var artists) && artists.ValueKind == JsonValueKind.Array && artists.GetArrayLength() > 0)
            {
                var first = artists[0];
                if (first.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    artistId = idEl.GetString();
            }

            return new TrackData(Year: year, ArtistId: artistId);
        }
        catch (Exception ex)
        {
            DebugLogger.Shared.Log($"Spotify Suche: Antwort konnte nicht geparst werden — {ex.GetType().Name}: {ex.Message}", DebugLogger.Level.Error);
            return null;
        }
    }

    /// <summary>
    /// Returns the artist's first genre string, or null for a bad URL, a failed request, an empty
    /// list or JSON that cannot be parsed; that last case is not logged.
    /// </summary>
    private async Task<string?> FetchArtistGenreAsync(string artistId, string token)
    {
        var url = TryCreateUri($"{ApiUrl}/artists/{artistId}");
        if (url == null)
            return null;

        var body = await FetchAsync(url, token, "Artist-Genre");
        if (body == null)
            return null;

        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("genres", out var genres) && genres.ValueKind == JsonValueKind.Array && genres.GetArrayLength() > 0)
            {
                var first = genres[0];
                if (first.ValueKind == JsonValueKind.String)
                    return first.GetString();
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Keeps the text before the first hyphen, so "1998-07-14", "1998-07" and "1998" all give 1998,
    /// and accepts it only if DecadeCalculator.IsPlausibleYear agrees.
    /// </summary>
    private static int? ParseYear(string dateStr)
    {
        var parts = dateStr.Split('-');
        if (parts.Length == 0 || !int.TryParse(parts[0], out var year))
            return null;
        return DecadeCalculator.IsPlausibleYear(year) ? year : null;
    }

    private static Uri? TryCreateUri(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// Sends an authorised GET after waiting out or skipping any pause. The body is read before the
    /// status check so that error logs can include its first 300 bytes.
    /// </summary>
    private async Task<byte[]?> FetchAsync(Uri url, string token, string context, bool allowRetry = true)
    {
        try
        {
            if (!await WaitForPauseAsync(context))
                return null;

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.UserAgent.ParseAdd("DJMusicTagger/1.0 (+https://product.example)");
            using var response = await HttpClient.SendAsync(request);
            var raw = await response.Content.ReadAsByteArrayAsync();
            if (!response.IsSuccessStatusCode)
            {
                var snippet = Encoding.UTF8.GetString(raw, 0, Math.Min(raw.Length, 300));
                var status = (int)response.StatusCode;
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Rate-Limit bzw. Quota erreicht: einmal nach dem erlaubten Retry-After-Schlaf erneut versuchen.
                    var seconds = ReadRetryAfterSeconds(response) ?? 5;
                    var until = DateTime.UtcNow.AddSeconds(seconds);
                    // The pause is only ever extended, under a lock, so a shorter Retry-After from
                    // one request cannot cut short a longer pause set by another.
                    lock (_pauseLock) { if (until > _pausedUntilUtc) _pausedUntilUtc = until; }
                    DebugLogger.Shared.Log($"Spotify {context}: HTTP 429 (Rate-Limit/Quota erreicht), Retry-After {seconds:0}s — {snippet}", DebugLogger.Level.Error);
                    // Retries at most once, because the recursive call passes allowRetry false,
                    // and its WaitForPauseAsync sleeps out the pause. Retry-After 8 gives an 8 s
                    // pause and one retry; Retry-After 40 returns null at once, and later requests
                    // are skipped until the pause ends.
                    if (allowRetry && seconds <= MaxWaitSeconds)
                        return await FetchAsync(url, token, context, allowRetry: false);
                    return null;
                }
                DebugLogger.Shared.Log($"Spotify {context}: HTTP {status} — {snippet}", DebugLogger.Level.Error);
                return null;
            }
            return raw;
        }
        catch (Exception ex)
        {
            DebugLogger.Shared.Log($"Spotify {context}: Ausnahme — {ex.GetType().Name}: {ex.Message}", DebugLogger.Level.Error);
            return null;
        }
    }

    /// <summary>
    /// Turns either form of Retry-After into seconds, with a floor of 1, so a zero delta or a past
    /// date still pauses briefly. It returns null when the header is absent or holds neither form.
    /// </summary>
    private static double? ReadRetryAfterSeconds(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header == null) return null;
        if (header.Delta is { } delta) return Math.Max(1, delta.TotalSeconds);
        if (header.Date is { } date) return Math.Max(1, (date - DateTimeOffset.UtcNow).TotalSeconds);
        return null;
    }
}
