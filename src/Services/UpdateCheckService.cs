/*
 * Asks a version manifest on the server whether a newer build exists and reports one of four
 * outcomes. CheckCoreAsync reads the running assembly's version, then fetches and deserializes the
 * manifest. It compares the two versions with AppVersion and, when there is an update, picks
 * release notes in the user's language. CheckForUpdatesAsync wraps it and logs a one-line summary.
 * UpdateCheckResult carries the outcome, with only the fields that fit its kind filled in.
 */
using DJMusicTagger.App.Utilities;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DJMusicTagger.App.Services;

public sealed class UpdateCheckResult
{
    public required UpdateCheckResultKind Kind { get; init; }
    public string? CurrentVersion { get; init; }
    public string? LatestVersion { get; init; }
    public string? Notes { get; init; }
    // Only set for NetworkError. ParseError is a pre-built singleton (no payload
    // and init members can only be set at construction, so reusing one instance is safe).
    public string? Message { get; init; }
    public static readonly UpdateCheckResult ParseError = new() { Kind = UpdateCheckResultKind.ParseError };
    public static UpdateCheckResult UpToDate(string currentVersion) =>
        new() { Kind = UpdateCheckResultKind.UpToDate, CurrentVersion = currentVersion };
    public static UpdateCheckResult UpdateAvailable(string latestVersion, string notes) =>
        new() { Kind = UpdateCheckResultKind.UpdateAvailable, LatestVersion = latestVersion, Notes = notes };
    public static UpdateCheckResult NetworkError(string message) =>
        new() { Kind = UpdateCheckResultKind.NetworkError, Message = message };
}

public sealed class UpdateCheckService
{
    // The Windows client reads the Windows-specific version manifest.
    private static readonly Uri VersionUrl =
        new("https://downloads.example/downloads/version-windows.json");

    public static readonly Uri DownloadUrl = new("https://downloads.example/downloads/DJ-Music-Tagger.exe");

    /// <summary>
    /// One static client is reused for every check. Its 15-second timeout surfaces as an exception,
    /// which the general catch turns into NetworkError.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        var result = await CheckCoreAsync();
        // The discard arm is reached by ParseError, so that outcome is logged with the "not
        // readable" text.
        var line = result.Kind switch
        {
            UpdateCheckResultKind.UpdateAvailable => "Update verfügbar → " + result.LatestVersion,
            UpdateCheckResultKind.UpToDate => "aktuell → " + result.CurrentVersion,
            UpdateCheckResultKind.NetworkError => "Netzwerkfehler → " + result.Message,
            _ => "Versionsinformation nicht lesbar",
        };
        DebugLogger.Shared.Log("UPDATE-CHECK: " + line, DebugLogger.Level.Api);
        return result;
    }

    private async Task<UpdateCheckResult> CheckCoreAsync()
    {
        var currentString = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        var currentBuild = Assembly.GetExecutingAssembly().GetName().Version?.Revision ?? 0;
        var currentParsed = AppVersion.Parse(currentString);
        if (currentParsed == null)
            return UpdateCheckResult.ParseError;

        var current = currentParsed.Value;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, VersionUrl);
            request.Headers.Add("User-Agent", "DJ Music Tagger/" + currentString);
            // No-cache asks caches along the way to revalidate, so a newly published manifest is
            // seen.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

            using var response = await HttpClient.SendAsync(request);
            // Any status other than 200, including other 2xx codes, is reported as a network error
            // carrying the numeric code.
            if (response.StatusCode != HttpStatusCode.OK)
                return UpdateCheckResult.NetworkError($"HTTP {(int)response.StatusCode}");

            var info = await response.Content.ReadFromJsonAsync<ServerVersionInfo>();
            if (info == null)
                return UpdateCheckResult.ParseError;

            // A manifest without a version field deserializes to an empty string, which Parse
            // rejects, giving ParseError. A missing build reads as 0.
            var serverParsed = AppVersion.Parse(info.Version);
            if (serverParsed == null)
                return UpdateCheckResult.ParseError;

            var server = serverParsed.Value;
            // The build number only breaks ties. Server 1.8.0 build 31 against local 1.8.0 build
            // 30 is an update shown as "1.8.0 (31)", while server 1.7.9 with any build is not.
            if (server > current || (server == current && info.Build > currentBuild))
            {
                return UpdateCheckResult.UpdateAvailable(
                    $"{info.Version} ({info.Build})",
                    LocalizedNotes(info)
                );
            }

            return UpdateCheckResult.UpToDate($"{currentString} ({currentBuild})");
        }
        catch (JsonException)
        {
            return UpdateCheckResult.ParseError;
        }
        catch (Exception ex)
        {
            return UpdateCheckResult.NetworkError(ex.Message);
        }
    }

    private static string? LocalizedNotes(ServerVersionInfo info)
    {
        // An explicit "de" or "en" setting wins, and any other value falls back to the current UI
        // culture.
        var isGerman = App.Settings.AppLanguage switch
        {
            "de" => true,
            "en" => false,
            _ => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de",
        };

        var de = string.IsNullOrWhiteSpace(info.ReleaseNotesDe) ? null : info.ReleaseNotesDe;
        var en = string.IsNullOrWhiteSpace(info.ReleaseNotesEn) ? null : info.ReleaseNotesEn;
        // Each language falls back to the other when blank, so the result is null only if both
        // notes are blank.
        return isGerman ? (de ?? en) : (en ?? de);
    }

    private sealed class ServerVersionInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; init; } = "";

        [JsonPropertyName("build")]
        public int Build { get; init; }

        [JsonPropertyName("release_notes_de")]
        public string? ReleaseNotesDe { get; init; }

        [JsonPropertyName("release_notes_en")]
        public string? ReleaseNotesEn { get; init; }
    }
}
