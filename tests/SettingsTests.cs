/*
 * Tests of AppSettings: what is saved comes back through Load, a broken or missing file loads as
 * the defaults, and the AI endpoint and model fall back to the selected provider's defaults.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;
using Xunit;

namespace DJMusicTagger.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// The real settings file under AppSettings.SettingsDirectory, which this test overwrites and
    /// then deletes.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppSettings.SettingsDirectory, "settings.json");

    [Fact]
    public void SavedSettingsComeBackAndABrokenFileLoadsAsDefaults()
    {
        var defaults = new AppSettings();
        var settings = new AppSettings { AppLanguage = "en", SelectedProvider = AiProvider.LmStudio, DebugLogging = true, MaxConcurrent = 7 };
        // The default rules are cleared first, so a loaded list with exactly one rule shows that
        // the saved list came back instead of the defaults.
        settings.DecadeRules.Clear();
        settings.DecadeRules.Add(new DecadeRule { From = 1980, To = 1989, Label = "Achtziger" });
        settings.GenreMappings.Add(new GenreMapping("dnb", "Drum & Bass"));
        settings.Save();

        var loaded = AppSettings.Load();
        // Peeked while the saved file with DebugLogging true is still there.
        var peeked = AppSettings.PeekDebugLoggingFlag();
        // Invalid JSON has to load as the defaults instead of throwing.
        File.WriteAllText(SettingsFile, "{ not json");
        var broken = AppSettings.Load();
        // Once the file is deleted, the final peek finds nothing and must report false.
        File.Delete(SettingsFile);

        Assert.Equal(("en", AiProvider.LmStudio, 7, true), (loaded.AppLanguage, loaded.SelectedProvider, loaded.MaxConcurrent, peeked));
        Assert.Equal("Achtziger", Assert.Single(loaded.DecadeRules).Label);
        Assert.Equal(settings.GenreMappings.Count, loaded.GenreMappings.Count);
        Assert.Equal((defaults.AppLanguage, defaults.MaxConcurrent, defaults.DecadeRules.Count),
            (broken.AppLanguage, broken.MaxConcurrent, broken.DecadeRules.Count));
        Assert.False(AppSettings.PeekDebugLoggingFlag());
    }

    [Theory]
    [InlineData(AiProvider.Ollama, "http://localhost:11434", "llama3.2")]
    [InlineData(AiProvider.LmStudio, "http://localhost:1234", "local-model")]
    [InlineData(AiProvider.Claude, "", "claude-haiku-4-5-20251001")]
    public void AnEmptyEndpointAndModelFallBackToTheProvidersDefaults(AiProvider provider, string endpoint, string model)
    {
        // A whitespace-only endpoint counts as empty, as does an empty model name; the Claude row
        // expects an empty default endpoint.
        var settings = new AppSettings { SelectedProvider = provider, Endpoint = " ", ModelName = "" };
        // Spaces around an explicit endpoint are trimmed, and explicit values win over the
        // provider defaults.
        var chosen = new AppSettings { SelectedProvider = provider, Endpoint = " http://ai-box:8080 ", ModelName = "mine" };

        Assert.Equal((endpoint, model), (settings.EffectiveEndpoint, settings.EffectiveModelName));
        Assert.Equal(("http://ai-box:8080", "mine"), (chosen.EffectiveEndpoint, chosen.EffectiveModelName));
    }
}
