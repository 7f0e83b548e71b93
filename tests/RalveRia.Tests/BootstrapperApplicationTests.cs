/*
 * Runs the bootstrapper end to end against temporary folders: once in-process, with a loopback
 * server publishing a signed launcher manifest, and once as a separate process with no launcher
 * installed. The launcher is a shell script that appends its tag to started.txt in its working
 * directory, which the bootstrapper sets to the client root. When given a health token, the script
 * writes the matching proof file. The tests then check the files on disk and the state store.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalveRia.Bootstrapper;

namespace RalveRia.Tests;

/// <summary>
/// Tests in the "Environment" collection do not run in parallel, so the process-wide variables set
/// here cannot leak into one another.
/// </summary>
[Collection("Environment")]
public sealed class BootstrapperApplicationTests
{
    /// <summary>A launcher stand-in that records its start and writes the health proof it is asked for.</summary>
    internal static byte[] LauncherScript(string tag) => Encoding.UTF8.GetBytes($"""
        #!/bin/sh
        echo {tag} >> started.txt
        if [ -n "$MU_SUPREME_LAUNCHER_HEALTH_TOKEN" ]; then
          mkdir -p "$MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT/health"
          : > "$MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT/health/$MU_SUPREME_LAUNCHER_HEALTH_TOKEN.ok"
        fi

        """);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RunAsync_InstallsASignedNewerLauncherOrStartsTheOldOne(bool validSignature)
    {
        using var temp = new TempFolder();
        using var signer = new ManifestSigner();
        var client = Directory.CreateDirectory(temp.Combine("client")).FullName;
        var stateRoot = temp.Combine("state");
        var launcherPath = Path.Combine(client, "RalveRia Launcher.exe");
        var oldLauncher = LauncherScript("v1");
        var newLauncher = LauncherScript("v2");
        File.WriteAllBytes(launcherPath, oldLauncher);
        var manifest = ManifestSigner.Manifest("2.0.0", newLauncher);
        // An invalid signature is made over the manifest plus one trailing space, so it signs
        // different bytes than the manifest itself.
        var signature = validSignature ? null : signer.Sign([.. manifest, (byte)' ']);
        using var server = new LoopbackServer(signer.Files(manifest, newLauncher, signature));
        var settingsPath = temp.Combine("bootstrapper.json");
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new
        {
            manifestUrl = new Uri(server.BaseUri, "manifest.json"),
            trustedPublicKeys = signer.TrustedKeys
        }));

        Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_MODE", "1");
        Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT", stateRoot);
        int exitCode;
        try
        {
            exitCode = await BootstrapperApplication.RunAsync([], client, settingsPath);
        }
        finally
        {
            // Both variables are cleared even when RunAsync throws, so later tests start without a
            // test root.
            Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_MODE", null);
            Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT", null);
        }

        Assert.Equal(0, exitCode);
        var started = Path.Combine(client, "started.txt");
        // Polls for up to 100 × 50 ms = 5 s, because the script runs as its own process and
        // RunAsync can return before its echo completes.
        for (var wait = 0; wait < 100 && !File.Exists(started); wait++)
        {
            await Task.Delay(50);
        }

        var store = new BootstrapperStateStore(stateRoot);
        if (validSignature)
        {
            Assert.Equal(newLauncher, File.ReadAllBytes(launcherPath));
            Assert.True(store.TryGetInstalledIdentity(out var installed));
            Assert.Equal("2.0.0", installed.Version);
            // After a healthy finalize, the last known good launcher is the replaced v1 file,
            // identified by its SHA-256.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(oldLauncher)), store.LoadLastKnownGood()!.Sha256);
            Assert.Null(store.LoadPending());
            Assert.Equal("v2", File.ReadAllText(started).Trim());
        }
        else
        {
            Assert.Equal(oldLauncher, File.ReadAllBytes(launcherPath));
            // A rejected manifest leaves no state at all, not even the high-water mark.
            Assert.Null(store.LoadState());
            Assert.Equal("v1", File.ReadAllText(started).Trim());
        }
    }

    [Fact]
    public async Task Bootstrapper_ShowsTheMissingLauncherDialog()
    {
        using var temp = new TempFolder();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Contoso Updater"))
        {
            WorkingDirectory = Directory.CreateDirectory(temp.Combine("client")).FullName,
            RedirectStandardError = true
        };
        start.Environment["MU_SUPREME_BOOTSTRAPPER_TEST_MODE"] = "1";
        start.Environment["MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT"] = temp.Combine("state");

        using var bootstrapper = Process.Start(start)!;
        // Standard error is read to the end before waiting on the process, so a full pipe cannot
        // stall it.
        var error = await bootstrapper.StandardError.ReadToEndAsync();
        // The 30 s token makes the wait throw rather than hang if the bootstrapper never exits.
        await bootstrapper.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        Assert.Equal(1, bootstrapper.ExitCode);
        Assert.Contains("SUPREME MU S6: Nie znaleziono launchera RalveRia. Zainstaluj klienta ponownie.", error);
    }
}
