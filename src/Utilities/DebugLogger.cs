using System.Text;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// The debug log: one text file beside the settings, written only while debug logging is on
/// (Settings → Debug). Each line carries the time and the kind of entry.
/// </summary>
public sealed class DebugLogger
{
    public enum Level { Info, Api, File, Write, Error }

    public static DebugLogger Shared { get; } = new();

    private readonly object _lock = new();
    private bool _enabled;

    public string LogFilePath => Path.Combine(AppSettings.SettingsDirectory, "debug.log");

    public void SetEnabled(bool enabled)
    {
        lock (_lock) _enabled = enabled;
    }

    public void Log(string message, Level level = Level.Info)
    {
        lock (_lock)
        {
            if (!_enabled) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
            catch (IOException)
            {
                // A log that cannot be written must never stop the work it describes.
            }
        }
    }

    public void StartSession(string source, int total, AppSettings settings) =>
        Log($"===== SESSION START: {source} | {total} files | provider={settings.SelectedProvider} " +
            $"musicbrainz={settings.UseMusicBrainz} spotify={settings.UseSpotify} decade={settings.WriteDecadeToGenre} =====");

    public void EndSession(int updated, int skipped, int problems) =>
        Log($"===== SESSION END: updated={updated} skipped={skipped} problems={problems} =====");

    public void ClearLog()
    {
        lock (_lock)
        {
            try { File.Delete(LogFilePath); }
            catch (IOException) { }
        }
    }
}
