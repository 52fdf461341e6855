/*
 * Queries a local LM Studio server through its OpenAI-style HTTP API at the endpoint taken from
 * settings. GET /v1/models checks availability and lists models, and POST /v1/chat/completions
 * answers lookups. Both lookups build a prompt with AiPromptBuilder and send it through ChatAsync,
 * which turns network, HTTP-status and parse failures into AiException. The year lookup lets that
 * exception reach its caller, while the genre lookup catches it and returns null. Endpoint, model
 * name and timeout are read from the settings on each request rather than stored at construction.
 */
using System.Net.Http.Json;
using System.Text;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.AiProviders;

public sealed class LmStudioService : IAiService
{
    /// <summary>
    /// One HttpClient is shared by every instance. Each call sets its own time limit with a
    /// CancellationTokenSource instead of changing the client.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly AppSettings _settings;

    /// <summary>
    /// Trailing slashes are stripped so appended paths get exactly one slash; a configured value
    /// ending in / would otherwise produce //v1/models.
    /// </summary>
    private string BaseEndpoint => _settings.EffectiveEndpoint.TrimEnd('/');

    public LmStudioService(AppSettings settings)
    {
        _settings = settings;
    }

    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            // This is a five-second probe: a non-success status, an unreachable server or the
            // timeout all report false.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await HttpClient.GetAsync(BaseEndpoint + "/v1/models", cts.Token);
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
        // Anonymous-type member names are serialized as written, so model, max_tokens and messages
        // become the exact JSON keys of the chat request.
        var body = new
        {
            model = _settings.EffectiveModelName,
            max_tokens = 100,
            messages = new[] { new { role = "user", content = prompt } }
        };

        // An AiException from ChatAsync is not caught here, so a failed request propagates to the
        // caller instead of yielding null.
        var content = await ChatAsync(body);
        var year = AiPromptBuilder.ParseYear(content);
        AiPromptBuilder.LogAnswer("LM Studio", content, year);

        return year;
    }

    public async Task<string?> LookupGenreAsync(string? title, string? artist, string? album, string filename)
    {
        try
        {
            // Unlike the year prompt, the genre prompt is built without the filename.
            var prompt = AiPromptBuilder.BuildGenrePrompt(title, artist, album);
            var body = new
            {
                model = _settings.EffectiveModelName,
                max_tokens = 20,
                messages = new[] { new { role = "user", content = prompt } }
            };

            // A whitespace-only reply becomes null, and because AiException is caught below, a
            // failed request also yields null.
            var content = (await ChatAsync(body)).Trim();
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
            // The model list is given ten seconds, and any failure, including bad JSON, ends in
            // the empty list of the catch.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await HttpClient.GetAsync(BaseEndpoint + "/v1/models", cts.Token);
            if (!response.IsSuccessStatusCode)
                return Array.Empty<string>();

            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            if (!document.RootElement.TryGetProperty("data", out var data)
                || data.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            // Keeps each entry's id, drops entries without one and sorts ordinally, so uppercase
            // sorts first: ids b and A come back as A, b. A non-string id makes GetString throw,
            // and the catch then returns an empty list.
            return data.EnumerateArray()
                .Select(el => el.TryGetProperty("id", out var id) ? id.GetString() : null)
                .Where(id => id is not null)
                .Select(id => id!)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private async Task<string> ChatAsync(object body)
    {
        var url = BaseEndpoint + "/v1/chat/completions";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        // The timeout from settings is clamped to at least one second, so both 0 and -5 become 1.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, _settings.Timeout)));

        HttpResponseMessage response;
        try
        {
            // Cancellation caused by the timeout is caught here too, so a timeout surfaces as
            // AiException carrying the cancellation message.
            response = await HttpClient.SendAsync(request, cts.Token);
        }
        catch (Exception ex)
        {
            throw new AiException("LM Studio request failed: " + ex.Message);
        }
        using var responseScope = response;

        // The body is read before the status check so the server's error text can go into the
        // exception.
        var responseBody = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode)
        {
            var errorText = Encoding.UTF8.GetString(responseBody);
            throw new AiException($"LM Studio error {(int)response.StatusCode}: {errorText}");
        }

        try
        {
            // Expects choices[0].message.content. Bad JSON, a missing property or an empty choices
            // array all become the generic parse AiException.
            using var document = System.Text.Json.JsonDocument.Parse(responseBody);
            var choices = document.RootElement.GetProperty("choices");
            var firstChoice = choices[0];
            var message = firstChoice.GetProperty("message");
            // Null content throws AiException, and the catch filter leaves that exception
            // unwrapped.
            return message.GetProperty("content").GetString() ?? throw new AiException("Failed to parse LM Studio response");
        }
        catch (Exception ex) when (ex is not AiException)
        {
            throw new AiException("Failed to parse LM Studio response");
        }
    }
}
