using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using RalveRia.Launcher.Services;
using RalveRia.Shared;

namespace RalveRia.Bootstrapper;

/// <summary>
/// Finishes or rolls back an earlier launcher update, installs a newer signed launcher when one is
/// published, and starts the launcher.
/// </summary>
internal static class BootstrapperApplication
{
    private const string BootstrapMarkerVariable = "MU_SUPREME_BOOTSTRAPPED";
    private const string HealthTokenVariable = "MU_SUPREME_LAUNCHER_HEALTH_TOKEN";
    private static readonly TimeSpan ParentExitTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HealthPollInterval = TimeSpan.FromMilliseconds(250);

    public static Task<int> RunAsync(string[] args)
    {
        // The launcher starts the bootstrapper in its own folder, the client root.
        return RunAsync(args, Directory.GetCurrentDirectory(), Path.Combine(AppContext.BaseDirectory, "bootstrapper.json"));
    }

    internal static async Task<int> RunAsync(string[] args, string clientRoot, string settingsPath)
    {
        try
        {
            WaitForParentExit(args);

            // Health proofs are looked for where the launcher writes them: the default root, or in
            // test mode the isolated test root, which then holds the state as well.
            var healthParent = Path.GetDirectoryName(LauncherBootstrapService.GetHealthRoot())!;
            var testMode = !string.Equals(healthParent, BootstrapperStateStore.GetDefaultRoot(), StringComparison.Ordinal);
            var store = new BootstrapperStateStore(
                testMode ? healthParent : BootstrapperStateStore.GetInstallationRoot(clientRoot),
                healthParent);
            var installer = new LauncherInstaller(clientRoot, store);
            installer.CleanupOrphanedStagingDirectories();
            installer.RecoverOrFinalizePending();

            var settings = File.Exists(settingsPath)
                ? JsonSerializer.Deserialize(File.ReadAllBytes(settingsPath), BootstrapperJsonContext.Default.BootstrapperSettings)
                : null;
            var pending = settings is { TrustedPublicKeys.Count: > 0 } && !string.IsNullOrWhiteSpace(settings.ManifestUrl)
                ? await TryUpdateAsync(installer, store, settings)
                : null;

            if (!File.Exists(installer.TargetPath))
            {
                NativeDialog.ShowError("Nie znaleziono launchera RalveRia. Zainstaluj klienta ponownie.");
                return 1;
            }

            using var launcher = StartLauncher(installer.TargetPath, clientRoot, pending?.HealthToken);
            if (pending is null)
            {
                return 0;
            }

            // The new launcher proves a healthy start by writing its health proof; ending without
            // one rolls back to the verified backup.
            var healthPath = store.GetHealthPath(pending.HealthToken);
            while (!File.Exists(healthPath) && !launcher.WaitForExit(HealthPollInterval))
            {
            }

            if (File.Exists(healthPath))
            {
                installer.FinalizeHealthy(pending);
                return 0;
            }

            installer.RollBack(pending);
            NativeDialog.ShowWarning("Nowy launcher nie uruchomił się poprawnie. Przywrócono poprzednią wersję.");
            StartLauncher(installer.TargetPath, clientRoot, null).Dispose();
            return 0;
        }
        catch (Exception exception)
        {
            NativeDialog.ShowError("Nie udało się uruchomić launchera RalveRia: " + exception.Message);
            return 1;
        }
    }

    private static void WaitForParentExit(string[] args)
    {
        var index = Array.IndexOf(args, "--parent-pid");
        if (index < 0
            || index + 1 >= args.Length
            || !int.TryParse(args[index + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var parentId))
        {
            return;
        }

        try
        {
            // The launcher file can be replaced only once the launcher that started us has ended.
            using var parent = Process.GetProcessById(parentId);
            parent.WaitForExit(ParentExitTimeout);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // The parent has already ended.
        }
    }

    private static async Task<PendingLauncherUpdate?> TryUpdateAsync(
        LauncherInstaller installer,
        BootstrapperStateStore store,
        BootstrapperSettings settings)
    {
        string? stagedPath = null;
        try
        {
            var installedVersion = store.InstalledLauncherMatches(installer.TargetPath)
                && store.TryGetInstalledIdentity(out var installed)
                    ? ReleaseVersion.Parse(installed.Version)
                    : new Version(0, 0);
            var bootstrapperVersion = typeof(BootstrapperApplication).Assembly.GetName().Version ?? new Version(0, 0);
            // The update client applies its own attempt and overall budgets.
            using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var client = new LauncherUpdateClient(httpClient, new Uri(settings.ManifestUrl), store, settings.TrustedPublicKeys);
            var package = await client.CheckAsync(installer.TargetPath, installedVersion, bootstrapperVersion, CancellationToken.None);
            if (package is null)
            {
                return null;
            }

            var file = package.Manifest.File;
            installer.EnsureSufficientDiskSpace(file.Size);
            stagedPath = installer.CreateStagingPath();
            await client.DownloadAsync(package, stagedPath, null, CancellationToken.None);
            return installer.Install(stagedPath, file.Size, file.Sha256, package.Manifest.Version);
        }
        catch (Exception exception)
        {
            NativeDialog.ShowWarning("Nie udało się zaktualizować launchera: " + exception.Message);
            return null;
        }
        finally
        {
            if (stagedPath is not null)
            {
                installer.CleanupStagingPath(stagedPath);
            }
        }
    }

    private static Process StartLauncher(string launcherPath, string clientRoot, string? healthToken)
    {
        // A downloaded launcher carries no execute bit where the system has them.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(launcherPath, File.GetUnixFileMode(launcherPath) | UnixFileMode.UserExecute);
        }

        var startInfo = new ProcessStartInfo(launcherPath)
        {
            WorkingDirectory = clientRoot,
            UseShellExecute = false
        };
        startInfo.Environment[BootstrapMarkerVariable] = "1";
        startInfo.Environment.Remove(HealthTokenVariable);
        if (healthToken is not null)
        {
            startInfo.Environment[HealthTokenVariable] = healthToken;
        }

        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("Nie udało się uruchomić launchera RalveRia.");
    }
}

/// <summary>
/// bootstrapper.json: the signed launcher manifest's address and the trusted public keys (key id to PEM).
/// </summary>
internal sealed class BootstrapperSettings
{
    public string ManifestUrl { get; set; } = string.Empty;
    public Dictionary<string, string> TrustedPublicKeys { get; set; } = new();
}
