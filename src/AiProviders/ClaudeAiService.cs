/*
 * Sends year and genre lookups to the Anthropic Messages API and lists the account's models,
 * authenticating each request with the settings' API key in the x-api-key header. Availability is
 * judged only by whether a key is set. As with OpenAiService, both lookups let an AiException
 * reach the caller, and only the model listing swallows failures, returning an empty list.
 */
using System.Text;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.AiProviders;

public sealed class ClaudeAiService : IAiService
{
    private const string MessagesEndpoint = "https://api.anthropic.com/v1/messages";
    private const string ModelsEndpoint = "https://api.anthropic.com/v1/models";
    private const string ApiVersion = "2023-06-01";
    private static readonly HttpClient HttpClient = new();
    private readonly AppSettings _settings;

    public ClaudeAiService(AppSettings settings)
    {
        _settings = settings;
    }

    public Task<bool> IsAvailableAsync() => Task.FromResult(!string.IsNullOrWhiteSpace(_settings.ApiKey));

    public async Task<int?> LookupYearAsync(string? title, string? artist, string? album, string filename)
    {
        var apiKey = RequireApiKey();
        var prompt = AiPromptBuilder.BuildPrompt(title, artist, album, filename);
        var content = await PerformRequestAsync(prompt, 100, apiKey);
        var year = AiPromptBuilder.ParseYear(content);
        AiPromptBuilder.LogAnswer("Claude", content, year);
        return year;
    }

    public async Task<string?> LookupGenreAsync(string? title, string? artist, string? album, string filename)
    {
        var apiKey = RequireApiKey();
        var prompt = AiPromptBuilder.BuildGenrePrompt(title, artist, album);
        var content = (await PerformRequestAsync(prompt, 20, apiKey)).Trim();
        return content.Length == 0 ? null : content;
    }

    public async Task<IReadOnlyList<string>> FetchModelsAsync()
    {
        var apiKey = _settings.ApiKey.Trim();
        if (apiKey.Length == 0)
            return Array.Empty<string>();

        try
        {
            using var request = NewRequest(HttpMethod.Get, ModelsEndpoint, apiKey);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await HttpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
                return Array.Empty<string>();

            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            return document.RootElement.GetProperty("data").EnumerateArray()
                .Select(el => el.GetProperty("id").GetString())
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

    private string RequireApiKey()
    {
        var apiKey = _settings.ApiKey.Trim();
        if (apiKey.Length == 0)
            throw new AiException("Claude API key is missing");
        return apiKey;
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, string url, string apiKey)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", ApiVersion);
        return request;
    }

    private async Task<string> PerformRequestAsync(string prompt, int maxTokens, string apiKey)
    {
        var body = new
        {
            model = _settings.EffectiveModelName,
            max_tokens = maxTokens,
            messages = new[] { new { role = "user", content = prompt } }
        };
        using var request = NewRequest(HttpMethod.Post, MessagesEndpoint, apiKey);
        request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, _settings.Timeout)));

        HttpResponseMessage response;
        try
        {
            response = await HttpClient.SendAsync(request, cts.Token);
        }
        catch (Exception ex)
        {
            throw new AiException("Claude request failed: " + ex.Message);
        }
        using var responseScope = response;

        var responseBody = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode)
            throw new AiException($"Claude API error {(int)response.StatusCode}: {Encoding.UTF8.GetString(responseBody)}");

        try
        {
            // Expects content[0].text.
            using var document = System.Text.Json.JsonDocument.Parse(responseBody);
            return document.RootElement.GetProperty("content")[0].GetProperty("text").GetString()
                ?? throw new AiException("Failed to parse Claude response");
        }
        catch (Exception ex) when (ex is not AiException)
        {
            throw new AiException("Failed to parse Claude response");
        }
    }
}
