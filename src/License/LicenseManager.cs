/*
 * The licence and trial state of the program. Without a licence every processed track counts
 * toward the trial, which is exhausted after 150 tracks. The trial count and the activated key are
 * kept in license.json beside the settings. A stored key alone licenses nothing: the program is
 * licensed only once the licence server has confirmed the key in this run, either on activation or
 * by ValidateOnLaunchAsync, which drops a stored key the server does not confirm. Every change of
 * state raises LicenseStateChanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.License;

public sealed class LicenseManager
{
    /// <summary>Tracks that may be processed without a licence.</summary>
    public const int TrialLimit = 150;

    public static LicenseManager Shared { get; } = new();

    /// <summary>
    /// Raised after activation, deactivation or launch validation changed or checked the state, on
    /// the thread that awaited the call.
    /// </summary>
    public static event Action? LicenseStateChanged;

    private readonly object _lock = new();
    private readonly LicenseServerClient _server = new();
    private readonly string _stateFilePath;
    private int _trialFilesProcessed;

    public LicenseManager() : this(AppSettings.SettingsDirectory) { }

    /// <summary>Keeps the state in license.json inside <paramref name="stateDirectory"/>.</summary>
    public LicenseManager(string stateDirectory)
    {
        _stateFilePath = Path.Combine(stateDirectory, "license.json");
        Load();
    }

    /// <summary>True only after the server confirmed <see cref="LicenseKey"/> in this run.</summary>
    public bool IsLicensed { get; private set; }

    /// <summary>The activated key as stored, or null when none is stored.</summary>
    public string? LicenseKey { get; private set; }

    public int TrialFilesProcessed
    {
        get { lock (_lock) return _trialFilesProcessed; }
    }

    public int TrialRemaining => Math.Max(0, TrialLimit - TrialFilesProcessed);

    public bool TrialExhausted => !IsLicensed && TrialRemaining == 0;

    /// <summary>Counts one processed track toward the trial, unless licensed, and saves the count.</summary>
    public void RecordFileProcessed()
    {
        if (IsLicensed) return;
        lock (_lock)
        {
            if (_trialFilesProcessed < TrialLimit) _trialFilesProcessed++;
            Save();
        }
        DebugLogger.Shared.Log($"TRIAL: {TrialFilesProcessed}/{TrialLimit} verarbeitet", DebugLogger.Level.Info);
    }

    /// <summary>On success the key is stored and the program is licensed; on failure nothing changes.</summary>
    public async Task<LicenseResult> ActivateAsync(string key)
    {
        key = key.Trim();
        var result = await _server.ActivateAsync(key);
        if (result.IsSuccess)
        {
            lock (_lock)
            {
                LicenseKey = key;
                IsLicensed = true;
                Save();
            }
        }
        LicenseStateChanged?.Invoke();
        return result;
    }

    /// <summary>
    /// On success the key is removed and the trial applies again; on failure the key stays, since
    /// the server still holds it as active on this PC.
    /// </summary>
    public async Task<LicenseResult> DeactivateAsync()
    {
        var key = LicenseKey;
        if (key is null)
            return LicenseResult.Failure(Translations.L("Keine Lizenz aktiviert.", "No license activated."));

        var result = await _server.DeactivateAsync(key);
        if (result.IsSuccess) DropKey();
        LicenseStateChanged?.Invoke();
        return result;
    }

    /// <summary>
    /// Asks the server to confirm the stored key. A refused or unreachable server drops the key, so
    /// the program is unlicensed and the trial applies. Without a stored key nothing is asked.
    /// </summary>
    public async Task ValidateOnLaunchAsync()
    {
        var key = LicenseKey;
        if (key is null) return;

        var result = await _server.ValidateAsync(key);
        if (result.IsSuccess)
        {
            IsLicensed = true;
        }
        else
        {
            DebugLogger.Shared.Log($"LICENSE: gespeicherter Schlüssel nicht bestätigt, entfernt: {result.ErrorMessage}",
                                   DebugLogger.Level.Error);
            DropKey();
        }
        LicenseStateChanged?.Invoke();
    }

    private void DropKey()
    {
        lock (_lock)
        {
            LicenseKey = null;
            IsLicensed = false;
            Save();
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_stateFilePath)) return;
            var state = JsonNode.Parse(File.ReadAllText(_stateFilePath)) as JsonObject;
            _trialFilesProcessed = Math.Clamp((int?)state?["TrialFilesProcessed"] ?? 0, 0, TrialLimit);
            LicenseKey = (string?)state?["LicenseKey"] is { Length: > 0 } key ? key : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException
                                      or IOException or UnauthorizedAccessException)
        {
            DebugLogger.Shared.Log($"LICENSE: Datei nicht lesbar: {ex.Message}", DebugLogger.Level.Error);
        }
    }

    /// <summary>Called under <see cref="_lock"/>; written through a temporary file like the settings.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
            var state = new JsonObject
            {
                ["TrialFilesProcessed"] = _trialFilesProcessed,
                ["LicenseKey"] = LicenseKey,
            };
            var temp = _stateFilePath + ".tmp";
            File.WriteAllText(temp, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _stateFilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DebugLogger.Shared.Log($"LICENSE: Speichern fehlgeschlagen: {ex.Message}", DebugLogger.Level.Error);
        }
    }
}
