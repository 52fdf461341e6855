/*
 * The one HTTP client that talks to the licence server. Each request is a JSON POST of the key and
 * a hash of this PC's name to <base>/activate, <base>/validate or <base>/deactivate; the base
 * address comes from DJMUSICTAGGER_LICENSE_SERVER, else the product's licence server. Only a 2xx
 * answer whose JSON says "ok": true counts as confirmed. Any other answer is a refusal carrying the
 * server's "error" text, and a server that cannot be reached is a failure with the reason.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.License;

public sealed class LicenseServerClient
{
    public const string ServerEnvironmentVariable = "DJMUSICTAGGER_LICENSE_SERVER";
    public const string DefaultServer = "https://license.djmusictagger.example";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Read on every request, so a changed variable takes effect without a restart.</summary>
    public static string ServerAddress =>
        Environment.GetEnvironmentVariable(ServerEnvironmentVariable) is { Length: > 0 } address
            ? address.Trim().TrimEnd('/')
            : DefaultServer;

    /// <summary>Identifies this PC to the server without sending its name.</summary>
    private static string MachineId =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

    public Task<LicenseResult> ActivateAsync(string key) => SendAsync("activate", key);

    public Task<LicenseResult> ValidateAsync(string key) => SendAsync("validate", key);

    public Task<LicenseResult> DeactivateAsync(string key) => SendAsync("deactivate", key);

    private static async Task<LicenseResult> SendAsync(string action, string key)
    {
        var url = ServerAddress + "/" + action;
        DebugLogger.Shared.Log($"LICENSE: POST {url}", DebugLogger.Level.Api);
        try
        {
            using var response = await Http.PostAsJsonAsync(url, new { key, machine = MachineId })
                                           .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            bool ok = false;
            string? error = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    ok = doc.RootElement.TryGetProperty("ok", out var okValue) && okValue.ValueKind == JsonValueKind.True;
                    if (doc.RootElement.TryGetProperty("error", out var errorValue) && errorValue.ValueKind == JsonValueKind.String)
                        error = errorValue.GetString();
                }
            }
            catch (JsonException)
            {
                // A body that is not JSON confirms nothing.
            }

            DebugLogger.Shared.Log($"LICENSE: {action} → HTTP {(int)response.StatusCode} ok={ok} {error}", DebugLogger.Level.Api);
            if (response.IsSuccessStatusCode && ok)
                return LicenseResult.Success;
            return LicenseResult.Failure(string.IsNullOrWhiteSpace(error)
                ? Translations.L($"Der Lizenzserver hat die Anfrage abgelehnt (HTTP {(int)response.StatusCode}).",
                                 $"The license server refused the request (HTTP {(int)response.StatusCode}).")
                : error);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            DebugLogger.Shared.Log($"LICENSE: {action} fehlgeschlagen: {ex.Message}", DebugLogger.Level.Error);
            return LicenseResult.Failure(Translations.L(
                $"Keine Verbindung zum Lizenzserver: {ex.Message}",
                $"No connection to the license server: {ex.Message}"));
        }
    }
}
