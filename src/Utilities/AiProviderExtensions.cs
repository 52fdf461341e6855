/*
 * Names and traits of the AI providers for the settings page and the log.
 */
using DJMusicTagger.App.Models;

namespace DJMusicTagger.App.Utilities;

public static class AiProviderExtensions
{
    public static string DisplayName(this AiProvider provider) => provider switch
    {
        AiProvider.Claude   => "Claude",
        AiProvider.OpenAi   => "OpenAI",
        AiProvider.Ollama   => "Ollama",
        AiProvider.LmStudio => "LM Studio",
        _                   => "Custom"
    };

    /// <summary>The cloud providers need an API key; Custom talks through the OpenAI service.</summary>
    public static bool RequiresApiKey(this AiProvider provider) =>
        provider is AiProvider.Claude or AiProvider.OpenAi or AiProvider.Custom;

    /// <summary>Providers whose endpoint is a setting (a server on this machine or the network).</summary>
    public static bool IsLocal(this AiProvider provider) =>
        provider is AiProvider.Ollama or AiProvider.LmStudio or AiProvider.Custom;
}
