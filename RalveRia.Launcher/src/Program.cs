/*
 * The launcher's start. It reads launcher.json, takes the single-instance lease and, unless the
 * bootstrapper started it, hands off to the bundled bootstrapper whose SHA-256 the build carries.
 * Otherwise it writes the health proof the bootstrapper may wait for, checks that the client allows
 * launcher-only start, reads guard-policy.json into the session guard, starts the game, guards its
 * session and keeps the lease until the game has exited. Settings it can't read or that are refused
 * end the start before the game, as a client it can't prepare does.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalveRia.Launcher.Models;
using RalveRia.Launcher.Services;

namespace RalveRia.Launcher;

internal static class Program
{
    private static readonly JsonSerializerOptions SettingsOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Synchronous, so the lease's mutex is released by the thread that took it.
    /// </summary>
    private static int Main()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var language = LauncherLocalization.NormalizeLanguageCode(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        string Text(string key) => LauncherLocalization.Get(language, key);
        int PrepareFailed(Exception exception)
        {
            Console.Error.WriteLine($"{Text("StartupPrepareFailed")}: {exception.Message} {Text("StartupInstallHint")}");
            return 1;
        }

        LauncherConfig config;
        LauncherCompatibilityLease lease;
        try
        {
            config = ReadSettings<LauncherConfig>(Path.Combine(baseDirectory, "launcher.json")) ?? new LauncherConfig();
            lease = LauncherCompatibilityLease.Acquire(LauncherBootstrapService.GetCompatibilityMutexName(config.LauncherMutexName));
        }
        catch (LauncherAlreadyRunningException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        catch (Exception exception) when (CannotPrepare(exception))
        {
            return PrepareFailed(exception);
        }

        using (lease)
        {
            var bundled = CheckBundledBootstrapper(baseDirectory, config.BootstrapperExecutable);
            if (bundled.RequiresWarning)
            {
                Console.Error.WriteLine($"{Text("UpdateSecurityFailed")} ({Text("CodeLabel")}: {bundled.Code})");
            }

            if (bundled.AllowsTrustedHandOff
                && LauncherBootstrapService.TryHandOff(baseDirectory, config.BootstrapperExecutable, bundled.TrustedSha256!))
            {
                return 0;
            }

            LauncherBootstrapService.MarkHealthyIfRequested();

            var clientDirectory = Path.GetFullPath(Path.Combine(baseDirectory, config.ClientPath));
            GameSessionGuard guard;
            try
            {
                LauncherRequirementService.Validate(clientDirectory, config.LauncherMutexName);
                var policy = JsonSerializer.Deserialize<GuardPolicy>(
                    File.ReadAllBytes(Path.Combine(baseDirectory, "guard-policy.json")), SettingsOptions) ?? GuardPolicy.CreateDefault();
                var logPath = Path.Combine(Path.GetDirectoryName(LauncherBootstrapService.GetHealthRoot())!, "guard.log");
                guard = new GameSessionGuard(policy, new GuardLogService(logPath));
            }
            catch (Exception exception) when (CannotPrepare(exception))
            {
                return PrepareFailed(exception);
            }

            using (guard)
            {
                Process game;
                try
                {
                    game = Process.Start(new ProcessStartInfo(Path.Combine(clientDirectory, config.GameExecutable))
                    {
                        WorkingDirectory = clientDirectory,
                        UseShellExecute = false
                    }) ?? throw new InvalidOperationException();
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
                {
                    Console.Error.WriteLine(Text("GameLaunchFailed"));
                    return 1;
                }

                Console.WriteLine(Text("GameStarted"));
                var gameId = game.Id;
                // The guard owns the game's process object from here on.
                guard.Monitor(game, clientDirectory, CancellationToken.None);
                try
                {
                    using var running = Process.GetProcessById(gameId);
                    running.WaitForExit();
                }
                catch (ArgumentException)
                {
                    // The game has already exited.
                }

                // The session ends at its next scan after the game has exited, writing its end entry.
                while (guard.IsMonitoring)
                {
                    Thread.Sleep(250);
                }
            }

            return 0;
        }
    }

    private static bool CannotPrepare(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException;

    private static T? ReadSettings<T>(string path)
    {
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), SettingsOptions) : default;
    }

    /// <summary>
    /// Compares the bundled bootstrapper with the SHA-256 the launcher's build carries.
    /// </summary>
    private static BundledBootstrapperInstallResult CheckBundledBootstrapper(string baseDirectory, string executable)
    {
        var trustedSha256 = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "BundledBootstrapperSha256")?.Value;
        if (string.IsNullOrWhiteSpace(trustedSha256))
        {
            return new BundledBootstrapperInstallResult(BundledBootstrapperInstallStatus.NotBundled, "BOOTSTRAPPER-NOT-BUNDLED");
        }

        var path = Path.Combine(baseDirectory, executable);
        if (!File.Exists(path))
        {
            return new BundledBootstrapperInstallResult(BundledBootstrapperInstallStatus.Missing, "BOOTSTRAPPER-MISSING");
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), trustedSha256, StringComparison.OrdinalIgnoreCase)
            ? new BundledBootstrapperInstallResult(BundledBootstrapperInstallStatus.Verified, "BOOTSTRAPPER-VERIFIED", trustedSha256)
            : new BundledBootstrapperInstallResult(BundledBootstrapperInstallStatus.Incompatible, "BOOTSTRAPPER-INCOMPATIBLE");
    }
}
