/*
 * Runs real processes to test the game session guard. Copies of /bin/sleep play the game and a
 * denied program, and the guard watches the game under a policy built here. The tests then read
 * its tab-separated log or wait for the game to end. Started sleepers are kept in a list and
 * killed on dispose, before the temp folder goes. File integrity capture and verify are also
 * tested directly.
 */
extern alias launcher;

using System.Diagnostics;
using launcher::RalveRia.Launcher.Models;
using launcher::RalveRia.Launcher.Services;

namespace RalveRia.Tests;

public sealed class GameSessionGuardTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly List<Process> _processes = [];

    /// <summary>
    /// Kills each registered sleeper so none outlives the test, then removes the folder holding
    /// their copied executables.
    /// </summary>
    public void Dispose()
    {
        foreach (var process in _processes)
        {
            process.Kill();
            process.Dispose();
        }

        _temp.Dispose();
    }

    /// <summary>Starts a copy of sleep under the given name, so the process list shows that name.</summary>
    private Process StartSleeper(string name)
    {
        var path = _temp.Combine(name);
        File.Copy("/bin/sleep", path);
        var process = Process.Start(path, "60");
        _processes.Add(process);
        return process;
    }

    /// <summary>
    /// Both checks run every 2 seconds. The denied name gets ".exe" appended while the sleeper's
    /// file has none, so the log test expects a match without that suffix. libc.so.6 is denied so
    /// that the game sleeper, which the log test expects to report it, raises a module finding.
    /// </summary>
    private GuardPolicy Policy(GuardMode mode, string deniedProcess) => new()
    {
        Enabled = true,
        Mode = mode,
        ScanInterval = TimeSpan.FromSeconds(2),
        IntegrityInterval = TimeSpan.FromSeconds(2),
        RequiredIntegrityFiles = ["Main.exe"],
        DeniedProcessNames = [deniedProcess + ".exe"],
        DeniedModuleNames = ["libc.so.6"]
    };

    [Fact]
    public async Task Monitor_LogsAChangedFileOnceAndDeniedProcessesAndModules()
    {
        File.WriteAllText(_temp.Combine("Main.exe"), "game");
        // A random six-hex-digit suffix keeps process names unique across runs.
        var game = StartSleeper("game-" + Guid.NewGuid().ToString("N")[..6]);
        var denied = "deny-" + Guid.NewGuid().ToString("N")[..6];
        StartSleeper(denied);
        var logPath = _temp.Combine("logs", "guard.log");
        using var guard = new GameSessionGuard(Policy(GuardMode.LogOnly, denied), new GuardLogService(logPath));

        // Monitor is not awaited; the delays below give the background checks time to run.
        guard.Monitor(Process.GetProcessById(game.Id), _temp.Path, CancellationToken.None);
        await Task.Delay(1000);
        // The change lands about 1 s in, and 4.5 s more follow. Integrity checks near 2 s and 4 s
        // both see the altered file, so Assert.Single shows a repeated finding is logged once.
        File.WriteAllText(_temp.Combine("Main.exe"), "GAME");
        await Task.Delay(4500);

        var log = File.ReadAllLines(logPath);
        Assert.Contains(log, line => line.Contains("\tGRD-SESSION-START\t"));
        Assert.Single(log, line => line.Contains("\tGRD-FILE-CHANGED\tHigh\tMain.exe\t"));
        Assert.Single(log, line => line.Contains("\tGRD-PROCESS-DENIED\tHigh\t" + denied));
        Assert.Single(log, line => line.Contains("\tGRD-MODULE-DENIED\tHigh\tlibc.so.6\t"));
        // Log-only mode must leave the game running despite High findings.
        Assert.False(game.HasExited);
    }

    [Fact]
    public void Monitor_InEnforceModeEndsTheGameOnAHighFinding()
    {
        File.WriteAllText(_temp.Combine("Main.exe"), "game");
        var game = StartSleeper("game-" + Guid.NewGuid().ToString("N")[..6]);
        var denied = "deny-" + Guid.NewGuid().ToString("N")[..6];
        StartSleeper(denied);
        using var guard = new GameSessionGuard(Policy(GuardMode.Enforce, denied), new GuardLogService(_temp.Combine("guard.log")));

        guard.Monitor(Process.GetProcessById(game.Id), _temp.Path, CancellationToken.None);

        // Enforce mode is expected to end the game within 10 seconds, several 2-second scan
        // intervals.
        Assert.True(game.WaitForExit(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task FileIntegrity_ReportsMissingFilesAndRefusesPathsOutsideTheClient()
    {
        var integrity = new GuardFileIntegrityService();
        File.WriteAllText(_temp.Combine("Main.exe"), "game");
        // Camera.dll is optional and absent, so the baseline keeps only Main.exe.
        var policy = new GuardPolicy { RequiredIntegrityFiles = ["Main.exe"], OptionalIntegrityFiles = ["Camera.dll"] };
        var baseline = await integrity.CaptureAsync(_temp.Path, policy, CancellationToken.None);

        Assert.Equal(["Main.exe"], baseline.Files.Keys);
        File.Delete(_temp.Combine("Main.exe"));
        // Deleting a required file after the baseline yields exactly one Critical missing-file
        // finding, and a fresh capture then throws with the file name attached.
        var detection = Assert.Single(await integrity.VerifyAsync(_temp.Path, baseline, CancellationToken.None));
        Assert.Equal(("GRD-FILE-MISSING", GuardSeverity.Critical), (detection.Code, detection.Severity));
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => integrity.CaptureAsync(_temp.Path, policy, CancellationToken.None));
        Assert.Equal("Main.exe", missing.FileName);
        // A required path that climbs out of the client folder is refused at capture time.
        await Assert.ThrowsAsync<InvalidDataException>(() => integrity.CaptureAsync(_temp.Path,
            new GuardPolicy { RequiredIntegrityFiles = ["../Main.exe"] }, CancellationToken.None));
    }
}
