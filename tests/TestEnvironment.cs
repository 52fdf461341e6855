using System.Runtime.CompilerServices;

namespace DJMusicTagger.Tests;

/// <summary>
/// Points the settings, licence and log folder at a fresh temp folder before any test runs, so no
/// test touches a real user profile.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataDirectory =
        Path.Combine(Path.GetTempPath(), "djmt-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataDirectory);
        Environment.SetEnvironmentVariable("DJMUSICTAGGER_SETTINGS_DIR", DataDirectory);
    }
}
