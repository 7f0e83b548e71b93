using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using RalveRia.Shared;

namespace RalveRia.Bootstrapper;

/// <summary>
/// Stores the bootstrapper's anti-rollback state in the current account's local configuration directory.
/// </summary>
public sealed class BootstrapperStateStore
{
    private const int MaximumStateBytes = 64 * 1024;
    private readonly string _root;
    private readonly string _healthRoot;

    /// <summary>
    /// Creates a store rooted at the specified directory.
    /// </summary>
    /// <param name="root">The state directory, or <see langword="null"/> for the default account-local root.</param>
    /// <param name="healthRoot">The directory searched for the launched candidate's health proof, or <see langword="null"/> to use <paramref name="root"/>.</param>
    public BootstrapperStateStore(string? root = null, string? healthRoot = null)
    {
        var defaultRoot = GetDefaultRoot();
        _root = Path.GetFullPath(root ?? defaultRoot);
        // Without a separate healthRoot, health proofs go under the explicit root when one is
        // given, otherwise under the default root.
        _healthRoot = Path.GetFullPath(healthRoot ?? root ?? defaultRoot);
    }

    /// <summary>
    /// Returns the shared default anti-rollback state directory that contains installation records.
    /// </summary>
    public static string GetDefaultRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalveRia",
            "Launcher");
    }

    /// <summary>
    /// Returns a fixed-length identity computed from a canonicalized client path.
    /// </summary>
    public static string GetInstallationId(string clientRoot)
    {
        // Upper-casing makes paths that differ only in letter case hash to the same id, e.g.
        // C:\Games\X and c:\games\x.
        var normalized = NormalizeClientRoot(clientRoot).ToUpperInvariant();
        // The id is the first 24 hex characters of the SHA-256, which is 96 bits, and it is always
        // the same length for use as a directory name.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)))[..24];
    }

    internal static string NormalizeClientRoot(string clientRoot)
    {
        if (string.IsNullOrWhiteSpace(clientRoot))
        {
            throw new InvalidDataException("Ścieżka klienta RalveRia jest pusta.");
        }

        // The full path is resolved and any trailing separator is trimmed, so "C:\a\" and "C:\a"
        // give the same id.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientRoot));
        var rootName = Path.GetPathRoot(normalized) ?? string.Empty;
        // Alias names vary with volume settings and user profiles. Refuse them instead of
        // silently giving two aliases for the same directory separate state families.
        if (normalized[rootName.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Any(static segment => segment.Contains('~')))
        {
            throw new InvalidDataException("Ścieżki klienta używające aliasów krótkich nazw Windows nie są obsługiwane.");
        }

        return normalized;
    }

    /// <summary>
    /// Returns the private anti-rollback state directory dedicated to one client installation.
    /// </summary>
    public static string GetInstallationRoot(string clientRoot)
    {
        return Path.Combine(GetDefaultRoot(), "Installations", GetInstallationId(clientRoot));
    }

    /// <summary>
    /// Gets the state directory.
    /// </summary>
    public string Root => _root;

    /// <summary>
    /// Gets the persisted update-state path.
    /// </summary>
    public string StatePath => Path.Combine(_root, "launcher-update-state.json");

    /// <summary>
    /// Gets the persisted new-launcher candidate path.
    /// </summary>
    public string PendingPath => Path.Combine(_root, "launcher-update-pending.json");

    /// <summary>
    /// Gets the account-local previous-successful-launcher marker written by the launcher.
    /// </summary>
    public string LastKnownGoodStatePath => Path.Combine(_root, "launcher-last-known-good.json");

    /// <summary>
    /// Gets the process-exit proof path for a random candidate-specific token.
    /// </summary>
    public string GetHealthPath(string healthToken)
    {
        // Only 32-digit GUID tokens in the "N" format are accepted, which keeps separators and
        // ".." out of the health file name.
        if (!Guid.TryParseExact(healthToken, "N", out var token))
        {
            throw new InvalidDataException("Nieprawidłowy token zdrowia launchera.");
        }

        return Path.Combine(_healthRoot, "health", $"{token:N}.ok");
    }

    /// <summary>
    /// Loads persisted update state.
    /// </summary>
    public LauncherUpdateState? LoadState()
    {
        try
        {
            // LoadState maps a missing, unreadable or damaged file to null, while LoadPending and
            // LoadLastKnownGood let InvalidDataException and IO errors reach the caller.
            return ReadJson(StatePath, BootstrapperJsonContext.Default.LauncherUpdateState);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Old updater state is an optimization and safety assistance, not an availability
            // dependency. Ignore an obsolete or incompatible file; the next fresh signed manifest
            // can still establish a higher monotonic high-water mark.
            return null;
        }
    }

    /// <summary>
    /// Loads the completed update candidate, if one exists.
    /// </summary>
    public PendingLauncherUpdate? LoadPending()
    {
        return ReadJson(PendingPath, BootstrapperJsonContext.Default.PendingLauncherUpdate);
    }

    /// <summary>
    /// Loads the previous launcher marker, if one exists.
    /// </summary>
    public LastKnownGoodLauncher? LoadLastKnownGood()
    {
        return ReadJson(LastKnownGoodStatePath, BootstrapperJsonContext.Default.LastKnownGoodLauncher);
    }

    /// <summary>
    /// Persists an accepted manifest's monotonic high-water mark without changing installed state.
    /// </summary>
    /// <param name="manifest">The accepted signed manifest.</param>
    public void SaveState(LauncherUpdateManifest manifest)
    {
        if (manifest.SignedManifestSha256.Length != 64
            || !manifest.SignedManifestSha256.All(char.IsAsciiHexDigit))
        {
            throw new InvalidDataException("Tożsamość podpisanego manifestu launchera jest nieprawidłowa.");
        }

        // An installed record that fails validation is dropped, not copied forward, so a damaged
        // entry cannot survive a save.
        var installed = TryValidateInstalledIdentity(LoadState()?.Installed, out var validInstalled)
            ? validInstalled
            : null;
        // SaveState does not compare versions itself; the caller must hand in a manifest already
        // accepted as not older, because this overwrites HighestVersion without checking.
        WriteJsonAtomically(StatePath, new LauncherUpdateState
        {
            HighestVersion = manifest.Version,
            // Keep the newest metadata observed while preserving the release identified by
            // HighestVersion. ManifestVerifier decides whether metadata for an already-recorded
            // version is an exact idempotent repeat or a conflicting republish.
            HighestPublishedAtUtc = manifest.PublishedAtUtc,
            ReleaseId = manifest.ReleaseId,
            HighestManifestSha256 = manifest.SignedManifestSha256,
            HighestFileSize = manifest.File.Size,
            HighestFileSha256 = NormalizeSha256(manifest.File.Sha256),
            Installed = installed
        }, BootstrapperJsonContext.Default.LauncherUpdateState);
    }

    /// <summary>
    /// Records the launcher version, size, and hash now installed in the stable directory.
    /// </summary>
    public void MarkInstalled(LauncherUpdateManifest manifest)
    {
        MarkInstalled(manifest.Version, manifest.File.Size, manifest.File.Sha256);
    }

    /// <summary>
    /// Records verified launcher metadata when no repository fallback manifest is available.
    /// </summary>
    public void MarkInstalled(string version, long size, string sha256)
    {
        // MarkInstalled needs SaveState to have run first; with no readable state there is no
        // high-water mark to check against.
        var state = LoadState()
            ?? throw new InvalidDataException("Brakuje zweryfikowanego stanu wydania launchera.");
        // An installed version above the recorded high-water mark is refused, so Installed never
        // gets ahead of HighestVersion.
        if (!ReleaseVersion.TryParse(version, out var installedVersion)
            || size <= 0
            || !IsSha256(sha256)
            || !ReleaseVersion.TryParse(state.HighestVersion, out var highestVersion)
            || ReleaseVersion.Compare(installedVersion, highestVersion) > 0)
        {
            throw new InvalidDataException("Tożsamość zainstalowanego launchera jest nieprawidłowa.");
        }

        // For the accepted version itself, size and hash must equal the recorded release, so a
        // different binary cannot be marked installed under that version number.
        if (ReleaseVersion.Compare(installedVersion, highestVersion) == 0
            && (state.HighestFileSize != size
                || !IsSha256(state.HighestFileSha256)
                || !string.Equals(state.HighestFileSha256, sha256, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Zainstalowany launcher nie odpowiada zaakceptowanemu wydaniu.");
        }

        state.Installed = new InstalledLauncherIdentity
        {
            Version = version,
            Size = size,
            Sha256 = NormalizeSha256(sha256)
        };
        WriteJsonAtomically(StatePath, state, BootstrapperJsonContext.Default.LauncherUpdateState);
    }

    /// <summary>
    /// Gets whether the current launcher size and SHA-256 match the recorded installation.
    /// </summary>
    public bool InstalledLauncherMatches(string launcherPath)
    {
        using var launcher = TryOpenVerifiedInstalledLauncher(launcherPath);
        return launcher is not null;
    }

    internal FileStream? TryOpenVerifiedInstalledLauncher(string launcherPath)
    {
        return TryGetInstalledIdentity(out var installed)
            ? TryOpenVerifiedLauncher(launcherPath, installed.Size, installed.Sha256)
            : null;
    }

    internal static FileStream? TryOpenVerifiedLauncher(string launcherPath, long expectedSize, string expectedSha256)
    {
        if (expectedSize <= 0 || !IsSha256(expectedSha256))
        {
            return null;
        }

        FileStream? launcher = null;
        try
        {
            // FileShare.Read lets other readers open the file but blocks writers while this handle
            // stays open.
            launcher = new FileStream(launcherPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
                FileOptions.SequentialScan);
            // A wrong length rejects the file before any hashing, so an oversized file is never
            // read in full.
            if (launcher.Length != expectedSize)
            {
                launcher.Dispose();
                return null;
            }

            // The hash is read from the same handle that is returned, so the caller holds exactly
            // the bytes that were hashed.
            var actual = SHA256.HashData(launcher);
            var expected = Convert.FromHexString(expectedSha256);
            // A size match alone is not enough; the hash must also match, compared in fixed time
            // over the full 32 bytes.
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                launcher.Dispose();
                return null;
            }

            // Keep the layout inspected above for the lifetime of the caller. Otherwise another
            // writable process can replace or modify the file after this read-only scan succeeds
            // and execute bytes that this verifier never examined.
            return launcher;
        }
        catch
        {
            // A transient sharing conflict can be retried by the caller.
            launcher?.Dispose();
            // A failed open or read is passed up as an exception, not as a null, so callers can
            // tell "could not read" apart from "does not match".
            throw;
        }
    }

    /// <summary>
    /// Gets the locally recorded finalized launcher identity, if one exists.
    /// </summary>
    public bool TryGetInstalledIdentity(out InstalledLauncherIdentity installed)
    {
        return TryValidateInstalledIdentity(LoadState()?.Installed, out installed);
    }

    /// <summary>
    /// Persists the completed launcher candidate awaiting process-exit health proof.
    /// </summary>
    public void SavePending(PendingLauncherUpdate pending)
    {
        WriteJsonAtomically(PendingPath, pending, BootstrapperJsonContext.Default.PendingLauncherUpdate);
    }

    /// <summary>
    /// Persists the account-local previous successful launcher identity.
    /// </summary>
    public void SaveLastKnownGood(LastKnownGoodLauncher lastKnownGood)
    {
        // Version may be blank, but a non-blank value must parse; size and hash are always
        // required.
        if (lastKnownGood.Size <= 0
            || !IsSha256(lastKnownGood.Sha256)
            || (!string.IsNullOrWhiteSpace(lastKnownGood.Version)
                && !ReleaseVersion.TryParse(lastKnownGood.Version, out _)))
        {
            throw new InvalidDataException("Metadane ostatniej działającej wersji launchera są nieprawidłowe.");
        }

        WriteJsonAtomically(LastKnownGoodStatePath, lastKnownGood, BootstrapperJsonContext.Default.LastKnownGoodLauncher);
    }

    /// <summary>
    /// Removes the completed pending candidate after successful finalization.
    /// </summary>
    public void DeletePending()
    {
        // Deleting a file that is already missing is a no-op, so calling this again does no harm.
        if (File.Exists(PendingPath))
        {
            File.Delete(PendingPath);
        }
    }

    /// <summary>
    /// Removes one launch-specific health proof.
    /// </summary>
    public void DeleteHealth(string healthToken)
    {
        var path = GetHealthPath(healthToken);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private T? ReadJson<T>(string path, JsonTypeInfo<T> typeInfo) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var length = new FileInfo(path).Length;
        // Files of zero bytes or over 64 KiB are refused before reading, which caps the memory a
        // tampered file can demand.
        if (length <= 0 || length > MaximumStateBytes)
        {
            throw new InvalidDataException("Lokalny stan aktualizacji ma nieprawidłowy rozmiar.");
        }

        try
        {
            // A JSON literal null deserializes to null and is reported as empty, so a file that
            // exists never comes back as "absent".
            return JsonSerializer.Deserialize(File.ReadAllBytes(path), typeInfo)
                ?? throw new InvalidDataException("Lokalny stan aktualizacji jest pusty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Lokalny stan aktualizacji jest uszkodzony.", ex);
        }
    }

    private void WriteJsonAtomically<T>(string path, T value, JsonTypeInfo<T> typeInfo)
    {
        Directory.CreateDirectory(_root);
        var bytes = JsonSerializer.Serialize(value, typeInfo);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew refuses an existing file, so a leftover temp name is never reused, and
            // WriteThrough plus Flush(true) push the bytes to disk before the rename exposes them.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                writer.Write(bytes);
                writer.Flush();
                stream.Flush(true);
            }

            // The rename with overwrite replaces the target in one step, so a reader sees either
            // the whole old record or the whole new one, never a partial file.
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // After a successful move the temp name no longer exists and this delete does nothing;
            // after a failure it removes the partial temp file.
            File.Delete(temporaryPath);
        }
    }

    private static bool IsSha256(string value)
    {
        return value.Length == 64 && value.All(char.IsAsciiHexDigit);
    }

    private static bool TryValidateInstalledIdentity(InstalledLauncherIdentity? candidate, out InstalledLauncherIdentity installed)
    {
        // installed is set to an empty value even on failure, because an out parameter must be
        // assigned before return.
        installed = new InstalledLauncherIdentity();
        if (candidate is null
            || !ReleaseVersion.TryParse(candidate.Version, out _)
            || candidate.Size <= 0
            || !IsSha256(candidate.Sha256))
        {
            return false;
        }

        installed = new InstalledLauncherIdentity
        {
            Version = candidate.Version,
            Size = candidate.Size,
            Sha256 = NormalizeSha256(candidate.Sha256)
        };
        return true;
    }

    private static string NormalizeSha256(string value)
    {
        if (!IsSha256(value))
        {
            throw new InvalidDataException("SHA-256 stanu launchera jest nieprawidłowy.");
        }

        // Hashes are stored in upper case so that later string comparisons behave the same
        // whatever case the input used.
        return value.ToUpperInvariant();
    }
}
