/*
 * Tests of LicenseManager: processed tracks count toward the trial, which is exhausted at 150 and
 * survives a restart; activation and launch validation against the licence-server stand-in, which
 * refuses everything, and against an unreachable server leave the program unlicensed. The
 * stand-in (stubs/licenseserver/licenseserver.py) is started once for the class on a free port.
 */
using System.Diagnostics;
using DJMusicTagger.App.License;
using Xunit;

namespace DJMusicTagger.Tests;

/// <summary>Runs the refusing stand-in for the tests of one class and stops it afterwards.</summary>
public sealed class RefusingLicenseServer : IDisposable
{
    private readonly Process _process;

    /// <summary>
    /// Base URL of the running server, built from the port the script printed; the test class puts
    /// it into the environment variable that LicenseServerClient reads.
    /// </summary>
    public string Address { get; }

    public RefusingLicenseServer()
    {
        // Walks up from the test output directory until a folder containing stubs appears, and
        // throws DirectoryNotFoundException once the filesystem root is passed without one.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            root = root.Parent ?? throw new DirectoryNotFoundException("no stubs/ above " + AppContext.BaseDirectory);

        // UseShellExecute must be false for standard output to be redirected, and the port is read
        // from that output.
        var start = new ProcessStartInfo("python3")
        {
            WorkingDirectory = root.FullName,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine("stubs", "licenseserver", "licenseserver.py"));
        start.ArgumentList.Add("0");
        _process = Process.Start(start)!;
        // The script's first output line must be the port number: closed output without a line
        // throws here, and text that is not a number makes int.Parse throw.
        var port = int.Parse(_process.StandardOutput.ReadLine()?.Trim()
            ?? throw new InvalidOperationException("the licence-server stand-in printed no port"));
        Address = $"http://127.0.0.1:{port}";
    }

    public void Dispose()
    {
        // Kills the whole process tree and waits for its exit before the handle is released.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// xUnit creates the fixture once, so all tests of this class share one server process.
/// </summary>
public sealed class LicenseTests : IClassFixture<RefusingLicenseServer>
{
    public LicenseTests(RefusingLicenseServer server)
    {
        // Runs before every test and resets the process-wide variable, so a test that points it
        // elsewhere does not affect the next one.
        Environment.SetEnvironmentVariable(LicenseServerClient.ServerEnvironmentVariable, server.Address);
    }

    private static string NewStateDirectory()
    {
        // Each test gets its own GUID-named directory, so trial counts and license.json files of
        // different tests never mix.
        var dir = Path.Combine(TestEnvironment.DataDirectory, "license-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void ProcessedTracksCountTowardTheTrialUntilItIsExhaustedAndTheCountPersists()
    {
        var dir = NewStateDirectory();
        var manager = new LicenseManager(dir);
        Assert.Equal(150, manager.TrialRemaining);

        // 149 of the 150 trial tracks leave exactly one remaining; the 150th call flips
        // TrialExhausted and brings the remainder to 0.
        for (int i = 0; i < 149; i++) manager.RecordFileProcessed();
        Assert.Equal(149, manager.TrialFilesProcessed);
        Assert.Equal(1, manager.TrialRemaining);
        Assert.False(manager.TrialExhausted);

        manager.RecordFileProcessed();
        Assert.True(manager.TrialExhausted);
        Assert.Equal(0, manager.TrialRemaining);

        // A new manager on the same directory has to read the count back from disk.
        var restarted = new LicenseManager(dir);
        Assert.Equal(150, restarted.TrialFilesProcessed);
        Assert.True(restarted.TrialExhausted);
    }

    [Fact]
    public async Task ActivationRefusedByTheServerFailsWithItsMessageAndLeavesTheProgramUnlicensed()
    {
        var dir = NewStateDirectory();
        var manager = new LicenseManager(dir);

        var result = await manager.ActivateAsync("ABCD-EFGH-IJKL-MNOP");

        Assert.False(result.IsSuccess);
        Assert.Contains("refuses every license request", result.ErrorMessage);
        Assert.False(manager.IsLicensed);
        Assert.Null(manager.LicenseKey);
        // Even after a refused activation the trial keeps counting, and a fresh manager reads the
        // single recorded track back as 1.
        manager.RecordFileProcessed();
        Assert.Equal(1, new LicenseManager(dir).TrialFilesProcessed);
    }

    [Fact]
    public async Task ActivationAgainstAnUnreachableServerFails()
    {
        // Points the client at a local port with no server listening; the constructor restores the
        // real address for the next test.
        Environment.SetEnvironmentVariable(LicenseServerClient.ServerEnvironmentVariable, "http://127.0.0.1:1");
        var manager = new LicenseManager(NewStateDirectory());

        var result = await manager.ActivateAsync("ABCD-EFGH-IJKL-MNOP");

        Assert.False(result.IsSuccess);
        // Only requires that some message is given, not its wording.
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        Assert.False(manager.IsLicensed);
    }

    [Fact]
    public async Task AStoredKeyIsNotALicenceAndLaunchValidationDropsAKeyTheServerRefuses()
    {
        var dir = NewStateDirectory();
        // The state file is written by hand: an exhausted trial plus a stored key, which on its
        // own must not count as a licence.
        File.WriteAllText(Path.Combine(dir, "license.json"),
            """{ "TrialFilesProcessed": 150, "LicenseKey": "ABCD-EFGH-IJKL-MNOP" }""");
        var manager = new LicenseManager(dir);
        Assert.False(manager.IsLicensed);
        Assert.True(manager.TrialExhausted);

        // Validation against the refusing server clears the key in memory and on disk, and the
        // fresh manager below confirms the disk part.
        await manager.ValidateOnLaunchAsync();

        Assert.False(manager.IsLicensed);
        Assert.Null(manager.LicenseKey);
        Assert.Null(new LicenseManager(dir).LicenseKey);
    }
}
