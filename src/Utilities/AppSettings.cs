using System.Collections.ObjectModel;
using System.Text.Json;
using DJMusicTagger.App.Models;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// Every setting of the program, kept as one JSON file in the user's application-data folder
/// (or in the folder named by DJMUSICTAGGER_SETTINGS_DIR). A missing or broken file loads as the
/// defaults.
/// </summary>
public sealed class AppSettings
{
    public static string SettingsDirectory =>
        Environment.GetEnvironmentVariable("DJMUSICTAGGER_SETTINGS_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DJMusicTagger");

    private static string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Raised after every Save, possibly on a background thread.</summary>
    public static event Action? Saved;

    // Appearance and language: "de"/"en" or "light"/"dark"; anything else follows the system.
    public string AppLanguage { get; set; } = "system";
    public string Appearance { get; set; } = "system";
    public bool DebugLogging { get; set; }
    public bool HasAcceptedDisclaimer { get; set; }
    public string SelectedTab { get; set; } = "search-replace";

    // Decades and genres.
    public ObservableCollection<DecadeRule> DecadeRules { get; set; } =
        new(DecadeRule.Defaults.Select(r => new DecadeRule { From = r.From, To = r.To, Label = r.Label }));
    public ObservableCollection<GenreMapping> GenreMappings { get; set; } = new(GenreMapping.Defaults);
    public bool WriteDecadeToGenre { get; set; } = true;
    public bool EnableGenreLookup { get; set; }
    public bool ApplyGenreMappings { get; set; } = true;
    public bool AutoAddGenreMappings { get; set; }
    public bool GenreOverwriteExisting { get; set; }
    public MashupYearMode MashupYearMode { get; set; } = MashupYearMode.Younger;
    public RemixYearMode RemixYearMode { get; set; } = RemixYearMode.RemixYear;

    // Tags and files.
    public bool OverwriteExistingYear { get; set; }
    public bool UseExistingYearTag { get; set; } = true;
    public bool FillEmptyTagsFromFilename { get; set; } = true;
    public bool RepairBrokenTagStructure { get; set; } = true;
    public bool IncludeSubfolders { get; set; } = true;
    public int MaxConcurrent { get; set; } = 3;
    public int Timeout { get; set; } = 30;

    // Online sources.
    public bool UseMusicBrainz { get; set; } = true;
    public bool UseSpotify { get; set; }
    public string SpotifyClientId { get; set; } = "";
    public string SpotifyClientSecret { get; set; } = "";
    public bool UseWikidata { get; set; }
    public bool UseDiscogs { get; set; }
    /// <summary>Shown in the settings but not yet available; nothing reads it.</summary>
    public bool UseShazam { get; set; }
    public bool UseLastFm { get; set; }
    public string LastFmApiKey { get; set; } = "";

    // AI provider.
    public AiProvider SelectedProvider { get; set; } = AiProvider.Ollama;
    public string Endpoint { get; set; } = "";
    public string ModelName { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public bool AiYearNeedsConfirmation { get; set; } = true;

    /// <summary>The endpoint set by the user, else the local default of Ollama or LM Studio.</summary>
    public string EffectiveEndpoint => Endpoint.Trim().Length > 0 ? Endpoint.Trim() : SelectedProvider switch
    {
        AiProvider.Ollama => "http://localhost:11434",
        AiProvider.LmStudio => "http://localhost:1234",
        _ => "",
    };

    /// <summary>The model set by the user, else the provider's default model.</summary>
    public string EffectiveModelName => ModelName.Trim().Length > 0 ? ModelName.Trim() : SelectedProvider switch
    {
        AiProvider.Claude => "claude-haiku-4-5-20251001",
        AiProvider.OpenAi or AiProvider.Custom => "gpt-4o-mini",
        AiProvider.Ollama => "llama3.2",
        _ => "local-model",
    };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            DebugLogger.Shared.Log($"SETTINGS: Datei nicht lesbar, Standardwerte: {ex.Message}", DebugLogger.Level.Error);
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            var temp = SettingsFilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(temp, SettingsFilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DebugLogger.Shared.Log($"SETTINGS: Speichern fehlgeschlagen: {ex.Message}", DebugLogger.Level.Error);
        }
        Saved?.Invoke();
    }

    /// <summary>Reads only the debug flag, so logging can start before the full settings load.</summary>
    public static bool PeekDebugLoggingFlag()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFilePath));
            return doc.RootElement.TryGetProperty(nameof(DebugLogging), out var flag) && flag.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
