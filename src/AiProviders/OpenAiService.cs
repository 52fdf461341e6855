/*
 * Sends year and genre lookups to the OpenAI chat completions endpoint and lists the account's
 * chat models, authenticating each request with the settings' API key as a Bearer token.
 * Availability is judged only by whether a key is set, without contacting the service.
 * RequireApiKey rejects a blank key before any request is built, and PerformRequestAsync turns
 * network, HTTP and parse failures into AiException. Unlike the genre lookups of the LM Studio and
 * Ollama services, both lookups here let that exception reach the caller. Only the model listing
 * swallows failures, returning an empty list.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.AiProviders;

public sealed class OpenAiService : IAiService
{
    private const string ChatEndpoint = "https://api.openai.com/v1/chat/completions";
    private const string ModelsEndpoint = "https://api.openai.com/v1/models";
    /// <summary>
    /// Shared by all instances, so the Authorization header is set on each request message rather
    /// than on the client.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly AppSettings _settings;

    public OpenAiService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// A whitespace-only key counts as missing. No network call is made, so a wrong key still
    /// reports available.
    /// </summary>
    public Task<bool> IsAvailableAsync() => Task.FromResult(!string.IsNullOrWhiteSpace(_settings.ApiKey));

    public async Task<int?> LookupYearAsync(string? title, string? artist, string? album, string filename)
    {
        // A blank key throws AiException here, before any prompt or request is built.
        var apiKey = RequireApiKey();
        var prompt = AiPromptBuilder.BuildPrompt(title, artist, album, filename);
        var body = new
        {
            model = _settings.EffectiveModelName,
            max_tokens = 100,
            messages = new[] { new { role = "user", content = prompt } }
        };

        var content = await PerformRequestAsync(body, apiKey);
        var year = AiPromptBuilder.ParseYear(content);
        AiPromptBuilder.LogAnswer("OpenAI", content, year);

        return year;
    }

    public async Task<string?> LookupGenreAsync(string? title, string? artist, string? album, string filename)
    {
        // There is no catch in this method, so a missing key or failed request propagates as
        // AiException instead of returning null.
        var apiKey = RequireApiKey();
        var prompt = AiPromptBuilder.BuildGenrePrompt(title, artist, album);
        var body = new
        {
            model = _settings.EffectiveModelName,
            max_tokens = 20,
            messages = new[] { new { role = "user", content = prompt } }
        };

        // A whitespace-only reply becomes null.
        var content = (await PerformRequestAsync(body, apiKey)).Trim();
        return content.Length == 0 ? null : content;
    }

    public async Task<IReadOnlyList<string>> FetchModelsAsync()
    {
        // A blank key returns an empty list rather than throwing, unlike RequireApiKey.
        var apiKey = _settings.ApiKey.Trim();
        if (apiKey.Length == 0)
            return Array.Empty<string>();

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ModelsEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await HttpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
                return Array.Empty<string>();

            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            if (!document.RootElement.TryGetProperty("data", out var data)
                || data.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            // Keeps only ids starting with gpt-, o1 or o3, compared case-sensitively, then sorts
            // ordinally. For example, gpt-4o and o1-mini are kept and an id like other-model is
            // dropped. A non-string id throws and yields an empty list.
            return data.EnumerateArray()
                .Select(el => el.TryGetProperty("id", out var id) ? id.GetString() : null)
                .Where(id => id is not null)
                .Select(id => id!)
                .Where(id => id.StartsWith("gpt-", StringComparison.Ordinal)
                    || id.StartsWith("o1", StringComparison.Ordinal)
                    || id.StartsWith("o3", StringComparison.Ordinal))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The key is trimmed, so surrounding spaces pasted with it are not sent in the header.
    /// </summary>
    private string RequireApiKey()
    {
        var apiKey = _settings.ApiKey.Trim();
        if (apiKey.Length == 0)
            throw new AiException("OpenAI API key is missing");
        return apiKey;
    }

    private async Task<string> PerformRequestAsync(object body, string apiKey)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ChatEndpoint)
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // The timeout comes from settings, with a minimum of one second.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, _settings.Timeout)));

        HttpResponseMessage response;
        try
        {
            // A timeout cancellation is caught here as well and reported as a failed request.
            response = await HttpClient.SendAsync(request, cts.Token);
        }
        catch (Exception ex)
        {
            throw new AiException("OpenAI request failed: " + ex.Message);
        }
        using var responseScope = response;

        // The body is read first so that an error status can include the API's error text in the
        // exception.
        var responseBody = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode)
        {
            var errorText = Encoding.UTF8.GetString(responseBody);
            throw new AiException($"OpenAI API error {(int)response.StatusCode}: {errorText}");
        }

        try
        {
            // Expects choices[0].message.content. Invalid JSON, a missing property or an empty
            // choices array all become the generic parse AiException.
            using var document = System.Text.Json.JsonDocument.Parse(responseBody);
            var choices = document.RootElement.GetProperty("choices");
            var firstChoice = choices[0];
            var message = firstChoice.GetProperty("message");
            // Null content throws AiException, which the catch filter passes through unwrapped.
            return message.GetProperty("content").GetString() ?? throw new AiException("Failed to parse OpenAI response");
        }
        catch (Exception ex) when (ex is not AiException)
        {
            throw new AiException("Failed to parse OpenAI response");
        }
    }
}
