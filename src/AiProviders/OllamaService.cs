/*
 * Queries an Ollama server through its native API at the endpoint taken from settings. GET
 * /api/tags checks availability and lists installed models, and POST /api/generate answers
 * lookups. Both lookups build a prompt with AiPromptBuilder and pass it to GenerateAsync, which
 * converts network, HTTP-status and parse failures into AiException. Year lookups let that
 * exception propagate, while genre lookups turn it into null. Endpoint, model and timeout are read
 * from settings on every request.
 */
using System.Net.Http.Json;
using System.Text;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.AiProviders;

public sealed class OllamaService : IAiService
{
    /// <summary>
    /// A single static client serves all instances. Per-call limits come from cancellation tokens,
    /// not from the client's own settings.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly AppSettings _settings;

    /// <summary>
    /// The trailing slash is trimmed so concatenating /api/tags or /api/generate never produces a
    /// double slash.
    /// </summary>
    private string BaseEndpoint => _settings.EffectiveEndpoint.TrimEnd('/');

    public OllamaService(AppSettings settings)
    {
        _settings = settings;
    }

    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            // A five-second check: an error status, a refused connection or the timeout each yield
            // false.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await HttpClient.GetAsync(BaseEndpoint + "/api/tags", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<int?> LookupYearAsync(string? title, string? artist, string? album, string filename)
    {
        var prompt = AiPromptBuilder.BuildPrompt(title, artist, album, filename);
        // With stream set to false, Ollama replies with one JSON object rather than a stream of
        // chunks, which the single parse in GenerateAsync relies on. No token limit is sent,
        // unlike the chat-style providers.
        var body = new
        {
            model = _settings.EffectiveModelName,
            prompt,
            stream = false
        };

        // Failures arrive as AiException and are not caught, so the caller sees them.
        var content = await GenerateAsync(body);
        var year = AiPromptBuilder.ParseYear(content);
        AiPromptBuilder.LogAnswer("Ollama", content, year);

        return year;
    }

    public async Task<string?> LookupGenreAsync(string? title, string? artist, string? album, string filename)
    {
        try
        {
            // The filename is not passed to the genre prompt.
            var prompt = AiPromptBuilder.BuildGenrePrompt(title, artist, album);
            var body = new
            {
                model = _settings.EffectiveModelName,
                prompt,
                stream = false
            };

            // A blank reply maps to null, as does any AiException caught below.
            var content = (await GenerateAsync(body)).Trim();
            return content.Length == 0 ? null : content;
        }
        catch (AiException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<string>> FetchModelsAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await HttpClient.GetAsync(BaseEndpoint + "/api/tags", cts.Token);
            if (!response.IsSuccessStatusCode)
                return Array.Empty<string>();

            // The whole body is parsed at once, and a malformed body lands in the catch that
            // returns an empty list.
            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            if (!document.RootElement.TryGetProperty("models", out var models)
                || models.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            // Takes each entry's name, skips entries without one and orders ordinally, so
            // uppercase names precede lowercase. A name that is not a JSON string throws and
            // yields an empty list.
            return models.EnumerateArray()
                .Select(el => el.TryGetProperty("name", out var name) ? name.GetString() : null)
                .Where(name => name is not null)
                .Select(name => name!)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private async Task<string> GenerateAsync(object body)
    {
        var url = BaseEndpoint + "/api/generate";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        // The configured timeout has a floor of one second, so a setting of 0 waits one second.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, _settings.Timeout)));

        HttpResponseMessage response;
        try
        {
            // A timeout cancellation is also caught here and rethrown as AiException.
            response = await HttpClient.SendAsync(request, cts.Token);
        }
        catch (Exception ex)
        {
            throw new AiException("Ollama request failed: " + ex.Message);
        }
        using var responseScope = response;

        // The body is read before checking the status so that error responses carry Ollama's text
        // into the exception.
        var responseBody = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode)
        {
            var errorText = Encoding.UTF8.GetString(responseBody);
            throw new AiException($"Ollama error {(int)response.StatusCode}: {errorText}");
        }

        try
        {
            // Reads the top-level response string. Invalid JSON or a missing property becomes the
            // generic parse AiException.
            using var document = System.Text.Json.JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            // A null response throws AiException, which the filter below lets through unchanged.
            return root.GetProperty("response").GetString() ?? throw new AiException("Failed to parse Ollama response");
        }
        catch (Exception ex) when (ex is not AiException)
        {
            throw new AiException("Failed to parse Ollama response");
        }
    }
}
