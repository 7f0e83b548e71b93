/*
 * Decides at start-up whether to relaunch through a bootstrapper executable, and supplies the
 * paths and names that start-up uses. TryHandOff resolves the executable inside the base
 * directory, decodes the expected SHA-256 and hashes the file while holding it open. It then
 * starts the bootstrapper with the current process id, and returns false whenever the launch
 * should continue in this process. MarkHealthyIfRequested writes a timestamp marker, named after a
 * token from the environment, into the health root. Test mode is set through two environment
 * variables; it moves the health root under a temp-folder path and gives the mutex name a suffix
 * derived from that path.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalveRia.Launcher.Services;

/// <summary>
/// Starts the hash-verified bootstrapper before the launcher engine when it exists.
/// </summary>
public static class LauncherBootstrapService
{
    private const string BootstrapMarkerVariable = "MU_SUPREME_BOOTSTRAPPED";
    private const string HealthTokenVariable = "MU_SUPREME_LAUNCHER_HEALTH_TOKEN";
    private const string BootstrapMarkerValue = "1";
    private const string TestModeVariable = "MU_SUPREME_BOOTSTRAPPER_TEST_MODE";
    private const string TestStateRootVariable = "MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT";

    /// <summary>
    /// True only when the marker variable holds exactly "1"; an unset variable or any other value,
    /// such as " 1", gives false.
    /// </summary>
    public static bool IsBootstrappedLaunch() =>
        string.Equals(
            Environment.GetEnvironmentVariable(BootstrapMarkerVariable),
            BootstrapMarkerValue,
            StringComparison.Ordinal);

    /// <summary>
    /// Default starter: the launch counts as started when Process.Start returns a process object.
    /// </summary>
    public static bool TryHandOff(
        string baseDirectory,
        string bootstrapperExecutable,
        string trustedSha256) =>
        TryHandOff(
            baseDirectory,
            bootstrapperExecutable,
            trustedSha256,
            startInfo => Process.Start(startInfo) is not null);

    /// <summary>
    /// Returns false, so the caller continues normally, when the marker is set, the hash text is
    /// not 64 hex digits, the file is missing, or the hash differs. A bad executable name or a path
    /// outside the base directory throws instead.
    /// </summary>
    internal static bool TryHandOff(
        string baseDirectory,
        string bootstrapperExecutable,
        string trustedSha256,
        Func<ProcessStartInfo, bool> processStarter)
    {
        ArgumentNullException.ThrowIfNull(processStarter);
        if (IsBootstrappedLaunch())
        {
            return false;
        }

        string bootstrapperPath = GetSafeBootstrapperPath(
            baseDirectory,
            bootstrapperExecutable);
        if (!TryDecodeSha256(trustedSha256, out byte[] expectedHash)
            || !File.Exists(bootstrapperPath))
        {
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = bootstrapperPath,
            WorkingDirectory = Path.GetFullPath(baseDirectory),
            UseShellExecute = false
        };
        // The bootstrapper receives this process's id as "--parent-pid <id>". The id is formatted
        // with the invariant culture, so the digits never depend on regional settings.
        startInfo.ArgumentList.Add("--parent-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

        // Keep the file open with read-only sharing until the process has been started,
        // so it cannot be modified between verification and launch.
        using var bootstrapper = new FileStream(
            bootstrapperPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            131072,
            FileOptions.SequentialScan);
        byte[] actualHash = SHA256.HashData(bootstrapper);
        // Both arrays are 32 bytes here, and the comparison time does not depend on where they
        // first differ.
        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
        {
            return false;
        }

        // Runs while the stream opened above is still held, so the read-only sharing also covers
        // the process start.
        return processStarter(startInfo);
    }

    public static void MarkHealthyIfRequested()
    {
        // The token must be a GUID in "N" form, 32 hex digits without hyphens; a missing variable
        // or any other form means no marker is written.
        if (!Guid.TryParseExact(
                Environment.GetEnvironmentVariable(HealthTokenVariable),
                "N",
                out Guid token))
        {
            return;
        }

        string directory = GetHealthRoot();
        Directory.CreateDirectory(directory);
        // The name is rebuilt from the parsed GUID, so it is always 32 lowercase hex digits
        // followed by ".ok".
        WriteMarkerAtomically(Path.Combine(directory, token.ToString("N") + ".ok"));
    }

    public static string GetHealthRoot()
    {
        string? testStateRoot = GetIsolatedTestStateRoot();
        if (testStateRoot is not null)
        {
            return Path.Combine(testStateRoot, "health");
        }

        string localData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localData, "RalveRia", "Launcher", "health");
    }

    /// <summary>
    /// Test runs add a path-derived suffix to the public mutex compatibility name.
    /// This keeps concurrent temporary installations isolated without changing
    /// the name used by normal launches.
    /// </summary>
    public static string GetCompatibilityMutexName(string configuredName)
    {
        string? testStateRoot = GetIsolatedTestStateRoot();
        if (testStateRoot is null)
        {
            return configuredName;
        }

        // Takes the first 16 hex characters, eight bytes, of the SHA-256 of the normalized root.
        // Because the root was made absolute and given one trailing separator, two spellings of
        // the same folder yield the same name.
        string suffix = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(testStateRoot)))[..16];
        return configuredName + ".Test." + suffix;
    }

    private static string? GetIsolatedTestStateRoot()
    {
        if (!string.Equals(
                Environment.GetEnvironmentVariable(TestModeVariable),
                BootstrapMarkerValue,
                StringComparison.Ordinal))
        {
            return null;
        }

        string? configuredRoot = Environment.GetEnvironmentVariable(TestStateRootVariable);
        if (string.IsNullOrWhiteSpace(configuredRoot))
        {
            return null;
        }

        // Both paths end in exactly one separator, so a sibling such as Temp2 does not pass as
        // lying under Temp. A root equal to the temp folder itself is rejected too, and the throw
        // reaches callers of GetHealthRoot and GetCompatibilityMutexName.
        string tempRoot = Path.GetFullPath(Path.GetTempPath())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string fullRoot = Path.GetFullPath(configuredRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!fullRoot.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullRoot, tempRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The bootstrapper test state path is unsafe.");
        }

        return fullRoot;
    }

    private static string GetSafeBootstrapperPath(
        string baseDirectory,
        string executableName)
    {
        if (string.IsNullOrWhiteSpace(executableName)
            || Path.IsPathRooted(executableName)
            || !string.Equals(Path.GetExtension(executableName), ".exe",
                StringComparison.OrdinalIgnoreCase)
            || executableName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new InvalidDataException("The embedded bootstrapper executable is invalid.");
        }

        string fullBase = Path.GetFullPath(baseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // A name such as "..\x.exe" resolves outside fullBase and fails the prefix check, while a
        // subfolder path such as "tools\boot.exe" is kept.
        string result = Path.GetFullPath(Path.Combine(fullBase, executableName));
        if (!result.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The bootstrapper executable escapes the launcher directory.");
        }

        return result;
    }

    private static bool TryDecodeSha256(string? value, out byte[] hash)
    {
        hash = [];
        // 64 hex characters decode to exactly 32 bytes; a non-hex character makes FromHexString
        // throw, and that maps to false.
        if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
        {
            return false;
        }

        try
        {
            hash = Convert.FromHexString(value);
            return hash.Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static void WriteMarkerAtomically(string path)
    {
        string temporaryPath =
            path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew on a name carrying a fresh GUID never overwrites another writer's file.
            // The content is flushed to disk before the move, so the final name only ever points
            // at a fully written timestamp.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(DateTimeOffset.UtcNow.ToString("O"));
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, and File.Delete ignores a
            // missing file, so this only removes leftovers from a failed write or move.
            File.Delete(temporaryPath);
        }
    }
}
