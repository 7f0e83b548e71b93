/*
 * Replaces the installed launcher executable with a staged download whose size and SHA-256 have
 * been checked, and keeps a verified backup so a failed or unconfirmed update can be undone.
 * Install copies the current executable into a rollback folder, records a pending update in the
 * state store and then swaps in the staged file. RecoverOrFinalizePending, FinalizeHealthy and
 * RollBack later either keep the new file, when a health marker exists and the file still hashes
 * correctly, or restore the backup. A copy of the previous launcher is kept as last-known-good and
 * is put back when the target is missing and no update is pending. Every working path sits under a
 * dot-prefixed update folder in the client root and is checked to stay inside it with no reparse
 * points on its existing parts.
 */
using System.IO;
using System.Security;
using System.Security.Cryptography;
using RalveRia.Shared;

namespace RalveRia.Bootstrapper;

public sealed class LauncherInstaller
{
    /// <summary>
    /// Free space kept beyond the update's own files, 256 MiB. CalculateRequiredFreeSpace also uses
    /// it as the largest package size it accepts.
    /// </summary>
    internal const long DiskSpaceReserveBytes = 256L * 1024 * 1024;

    private const string LauncherExeName = "RalveRia Launcher.exe";

    private readonly string _clientRoot;
    private readonly string _targetPath;
    private readonly string _updateRoot;
    private readonly string _lastKnownGoodPath;
    private readonly BootstrapperStateStore _stateStore;

    public LauncherInstaller(string clientRoot, BootstrapperStateStore stateStore)
    {
        // Appending one separator gives the client root a fixed trailing form before the launcher
        // and update paths are combined beneath it.
        _clientRoot = BootstrapperStateStore.NormalizeClientRoot(clientRoot) + Path.DirectorySeparatorChar;
        _targetPath = Path.GetFullPath(Path.Combine(_clientRoot, LauncherExeName));
        _updateRoot = Path.GetFullPath(Path.Combine(_clientRoot, ".launcher-self-update"));
        // Resolved through GetSafePath, so a last-known-good path that leaves the update root, or
        // that crosses an existing reparse point, fails construction.
        _lastKnownGoodPath = GetSafePath(_updateRoot, Path.Combine("last-known-good", LauncherExeName));
        _stateStore = stateStore;
        // Throws InvalidDataException if any existing segment of the client root or launcher path
        // is a reparse point, so no instance can be built over a linked folder. Segments that do
        // not exist yet are skipped.
        EnsureNoReparsePoints(_clientRoot);
        EnsureNoReparsePoints(_targetPath);
    }

    public string TargetPath => _targetPath;

    internal FileStream? TryOpenVerifiedInstalledTarget()
    {
        // Delegates wholly to the state store, passing this instance's fixed target path.
        return _stateStore.TryOpenVerifiedInstalledLauncher(_targetPath);
    }

    public string CreateStagingPath()
    {
        // Each call gets a new folder named by a 32-hex-digit GUID under staging. The cleanup
        // methods treat only folders with that name shape as their own.
        var stagingRoot = GetSafePath(_updateRoot, Path.Combine("staging", Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(stagingRoot);
        // Only the path is returned; no file is created here. The name launcher.download is the
        // single entry CleanupManagedStagingDirectory will delete.
        return Path.Combine(stagingRoot, "launcher.download");
    }

    /// <summary>
    /// Removes staging folders left by earlier runs. The catch sits outside the loop, so the first
    /// I/O, access or security error ends the whole pass and leaves the remaining folders alone.
    /// </summary>
    public void CleanupOrphanedStagingDirectories()
    {
        var stagingRoot = Path.GetFullPath(Path.Combine(_updateRoot, "staging"));
        try
        {
            // A missing staging root simply means nothing was ever staged. A reparse point
            // anywhere on its path means nothing under it is touched.
            if (!Directory.Exists(stagingRoot) || PathContainsReparsePoint(stagingRoot))
            {
                return;
            }

            foreach (var directory in Directory.EnumerateDirectories(
                         stagingRoot,
                         "*",
                         SearchOption.TopDirectoryOnly))
            {
                // Folders not named like a CreateStagingPath GUID are left in place, as are linked
                // folders.
                if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)
                    || PathContainsReparsePoint(directory))
                {
                    continue;
                }

                CleanupManagedStagingDirectory(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }

    /// <summary>
    /// Acts only on a path shaped exactly like CreateStagingPath output. Any other path, or an I/O,
    /// access or security error, is ignored without an exception.
    /// </summary>
    public void CleanupStagingPath(string stagedPath)
    {
        if (!TryGetManagedStagingDirectory(stagedPath, out var stagingDirectory))
        {
            return;
        }

        try
        {
            if (PathContainsReparsePoint(stagingDirectory))
            {
                return;
            }

            CleanupManagedStagingDirectory(stagingDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
        }
    }

    public void EnsureSufficientDiskSpace(long packageSize)
    {
        // Uses the real drive reading. The internal overload lets another free-space source be
        // supplied.
        EnsureSufficientDiskSpace(packageSize, ReadAvailableFreeSpace);
    }

    /// <summary>
    /// Throws IOException for unreadable sizes or free space and for a shortfall.
    /// CalculateRequiredFreeSpace can instead throw InvalidDataException for out-of-range sizes.
    /// </summary>
    internal void EnsureSufficientDiskSpace(
        long packageSize,
        Func<string, long> availableFreeSpaceProvider)
    {
        ArgumentNullException.ThrowIfNull(availableFreeSpaceProvider);

        long installedLauncherSize;
        try
        {
            var installedLauncher = new FileInfo(_targetPath);
            // The budget depends on the installed launcher's size, so a missing or zero-length
            // launcher is an error rather than a zero.
            if (!installedLauncher.Exists || installedLauncher.Length <= 0)
            {
                throw new IOException("Nie można wiarygodnie określić rozmiaru zainstalowanego launchera.");
            }

            installedLauncherSize = installedLauncher.Length;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException)
        {
            throw new IOException(
                "Nie można wiarygodnie odczytać rozmiaru zainstalowanego launchera.",
                exception);
        }

        var requiredFreeSpace = CalculateRequiredFreeSpace(packageSize, installedLauncherSize);
        // Free space is read for the volume holding the update folder, where staging, rollback,
        // restore and last-known-good copies are written.
        var volumeRoot = Path.GetPathRoot(_updateRoot);
        if (string.IsNullOrWhiteSpace(volumeRoot))
        {
            throw new IOException("Nie można wiarygodnie określić wolnego miejsca dla aktualizacji launchera.");
        }

        long availableFreeSpace;
        try
        {
            availableFreeSpace = availableFreeSpaceProvider(volumeRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or SecurityException)
        {
            throw new IOException(
                "Nie można wiarygodnie odczytać wolnego miejsca dla aktualizacji launchera.",
                exception);
        }

        // A negative reading from the provider is rejected instead of being compared.
        if (availableFreeSpace < 0)
        {
            throw new IOException("Odczyt wolnego miejsca dla aktualizacji launchera jest nieprawidłowy.");
        }

        if (availableFreeSpace < requiredFreeSpace)
        {
            throw new IOException("Brak wystarczającego miejsca na bezpieczną aktualizację launchera.");
        }
    }

    /// <summary>
    /// Budget is package size plus twice the installed launcher plus the 256 MiB reserve. For a 100
    /// MiB package and an 80 MiB launcher: 100 + 160 + 256 = 516 MiB. A 300 MiB package is rejected
    /// before any sum, because it exceeds the reserve.
    /// </summary>
    internal static long CalculateRequiredFreeSpace(long packageSize, long installedLauncherSize)
    {
        if (packageSize <= 0
            || packageSize > DiskSpaceReserveBytes
            || installedLauncherSize <= 0)
        {
            throw new InvalidDataException(
                "Rozmiary plików wymagane do aktualizacji launchera są nieprawidłowe.");
        }

        try
        {
            // Overflow is turned into InvalidDataException. With the package capped at 256 MiB,
            // only a huge installed size can reach it.
            return checked(packageSize + installedLauncherSize * 2L + DiskSpaceReserveBytes);
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException(
                "Budżet miejsca aktualizacji launchera przekracza obsługiwany zakres.",
                exception);
        }
    }

    public PendingLauncherUpdate Install(string stagedPath, string expectedSha256)
    {
        stagedPath = Path.GetFullPath(stagedPath);
        // The expected size is the staged file's own length, so only the hash really constrains
        // the file. A missing staged file throws from FileInfo.Length here.
        return Install(stagedPath, new FileInfo(stagedPath).Length, expectedSha256);
    }

    public PendingLauncherUpdate Install(string stagedPath, long expectedSize, string expectedSha256)
    {
        // With no expected version, the pending record gets an empty version and
        // MarkInstalledIfVerified later skips the installed-version update.
        return Install(stagedPath, expectedSize, expectedSha256, null);
    }

    public PendingLauncherUpdate Install(string stagedPath, long expectedSize, string expectedSha256, string? expectedVersion)
    {
        stagedPath = Path.GetFullPath(stagedPath);
        // The staged file may be anywhere under the update root, not only in a staging folder, but
        // it must not be reached through a reparse point.
        EnsureInsideRoot(stagedPath, _updateRoot);
        VerifyFile(stagedPath, expectedSize, expectedSha256);
        Version? expectedParsedVersion = null;
        // A blank version is allowed and means unknown. A non-blank one must parse or the install
        // stops before anything is copied.
        if (!string.IsNullOrWhiteSpace(expectedVersion) &&
            !ReleaseVersion.TryParse(expectedVersion, out expectedParsedVersion))
        {
            throw new InvalidDataException("Wersja instalowanego launchera jest nieprawidłowa.");
        }

        if (!File.Exists(_targetPath))
        {
            throw new FileNotFoundException("Nie znaleziono zainstalowanego launchera do bezpiecznej podmiany.", _targetPath);
        }

        // The current launcher's size and uppercase hex hash are read once here. They are the
        // reference for the backup check, the pre-swap check and every later rollback.
        var expectedPrevious = ReadFileIdentity(_targetPath);
        var currentInstalledVersion = string.Empty;
        // The previous version is taken from the state store only when its recorded size and hash
        // match the file on disk. Otherwise it stays empty, and the last-known-good record later
        // has no version.
        if (_stateStore.TryGetInstalledIdentity(out var installedIdentity)
            && installedIdentity.Size == expectedPrevious.Size
            && string.Equals(installedIdentity.Sha256, expectedPrevious.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            currentInstalledVersion = installedIdentity.Version;
        }

        // Folder name is a 15-character UTC stamp, a hyphen and a 32-digit GUID, 48 characters in
        // all. That is the only shape IsManagedRollbackDirectoryName accepts for later cleanup.
        var rollbackRoot = GetSafePath(_updateRoot, Path.Combine(
            "rollback",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")));
        var backupPath = Path.Combine(rollbackRoot, LauncherExeName);
        var update = new PendingLauncherUpdate
        {
            TargetPath = _targetPath,
            BackupPath = backupPath,
            PreviousSize = expectedPrevious.Size,
            PreviousSha256 = expectedPrevious.Sha256,
            PreviousVersion = currentInstalledVersion,
            ExpectedSize = expectedSize,
            ExpectedSha256 = NormalizeSha256(expectedSha256),
            ExpectedVersion = expectedVersion ?? string.Empty,
            HealthToken = Guid.NewGuid().ToString("N")
        };

        Directory.CreateDirectory(rollbackRoot);
        // The copy uses CreateNew and write-through, so it never overwrites and is on disk before
        // the backup is checked against the recorded identity.
        CopyFileDurably(_targetPath, backupPath);
        VerifyBackup(update);
        // Confirms the target still has the bytes that were just backed up, so the file about to
        // be replaced is exactly the one the backup can restore.
        VerifyFile(_targetPath, expectedPrevious.Size, expectedPrevious.Sha256);
        // The pending record is saved before the swap, so a stop between here and finalization
        // leaves RecoverOrFinalizePending what it needs to restore the backup.
        _stateStore.SavePending(update);

        try
        {
            // File.Replace moves the staged file over the target with no extra backup file, so the
            // staged file is consumed.
            File.Replace(stagedPath, _targetPath, null, true);
            // A hash mismatch after the swap throws into the catch below and triggers the same
            // rollback as a failed replace.
            VerifyFile(_targetPath, update.ExpectedSize, update.ExpectedSha256);
            return update;
        }
        catch (Exception replaceFailure)
        {
            // If the rollback succeeds, the original failure is rethrown with the pending record
            // already cleared. If the rollback also fails, both exceptions are wrapped together in
            // one IOException.
            try
            {
                RestorePreviousVersion(update);
                CompleteRollback(update);
            }
            catch (Exception recoveryFailure)
            {
                throw new IOException(
                    "Nie udało się bezpiecznie wycofać nieudanej aktualizacji launchera.",
                    new AggregateException(replaceFailure, recoveryFailure));
            }

            throw;
        }
    }

    /// <summary>
    /// Returns true only when a previous or last-known-good launcher was put back. Returns false
    /// when nothing was pending and no restore was needed, or when the pending update was kept.
    /// </summary>
    public bool RecoverOrFinalizePending()
    {
        var pending = _stateStore.LoadPending();
        if (pending is null)
        {
            return TryRecoverLastKnownGood();
        }

        ValidatePending(pending);
        // The new file is kept only when the health marker exists and the target still matches the
        // expected hash. A missing marker, for example when the new launcher never confirmed its
        // start, leads to a rollback.
        if (File.Exists(_stateStore.GetHealthPath(pending.HealthToken))
            && FileMatches(_targetPath, pending.ExpectedSize, pending.ExpectedSha256))
        {
            PreserveLastKnownGood(pending);
            MarkInstalledIfVerified(pending);
            CompleteHealthyUpdate(pending);
            return false;
        }

        RestorePreviousVersion(pending);
        CompleteRollback(pending);
        return true;
    }

    /// <summary>
    /// Unlike RecoverOrFinalizePending, a missing health marker or a hash mismatch throws here, and
    /// no rollback is done.
    /// </summary>
    public void FinalizeHealthy(PendingLauncherUpdate pending)
    {
        ValidatePending(pending);
        if (!File.Exists(_stateStore.GetHealthPath(pending.HealthToken)))
        {
            throw new InvalidDataException("Nowy launcher nie potwierdził poprawnego uruchomienia.");
        }

        VerifyFile(_targetPath, pending.ExpectedSize, pending.ExpectedSha256);
        PreserveLastKnownGood(pending);
        MarkInstalledIfVerified(pending);
        CompleteHealthyUpdate(pending);
    }

    public void RollBack(PendingLauncherUpdate pending)
    {
        ValidatePending(pending);
        RestorePreviousVersion(pending);
        CompleteRollback(pending);
    }

    public static void VerifyFileHash(string path, string expectedSha256)
    {
        // The size comes from the file itself, so only the hash is really checked. A missing file
        // throws from FileInfo.Length.
        VerifyFile(path, new FileInfo(path).Length, expectedSha256);
    }

    /// <summary>
    /// Checks run in order: positive size, well-formed 32-byte hash, matching length, then the
    /// content hash. A zero-length file therefore can never pass. Hex case does not matter, and the
    /// digests are compared in fixed time.
    /// </summary>
    public static void VerifyFile(string path, long expectedSize, string expectedSha256)
    {
        if (expectedSize <= 0)
        {
            throw new InvalidDataException("Nieprawidłowy rozmiar pliku launchera.");
        }

        var expected = ParseSha256(expectedSha256);
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != expectedSize)
        {
            throw new InvalidDataException("Plik launchera ma nieprawidłowy rozmiar.");
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actual = SHA256.HashData(stream);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new InvalidDataException("Plik launchera ma nieprawidłowy SHA-256.");
        }
    }

    /// <summary>
    /// A pending record read back from disk is rechecked before its paths are trusted. It must
    /// point at this instance's target, and its backup must lie inside the update root, cross no
    /// reparse points and carry the launcher's exact file name.
    /// </summary>
    private void ValidatePending(PendingLauncherUpdate pending)
    {
        if (!string.Equals(Path.GetFullPath(pending.TargetPath), _targetPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Stan oczekującej aktualizacji wskazuje nieprawidłowy launcher.");
        }

        EnsureInsideRoot(Path.GetFullPath(pending.BackupPath), _updateRoot);
        if (!string.Equals(Path.GetFileName(pending.BackupPath), LauncherExeName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Ścieżka rollbacku launchera jest nieprawidłowa.");
        }

        // Both hashes must be exactly 64 hex digits and both sizes positive. Blank versions are
        // allowed, but non-blank ones must parse.
        if (pending.PreviousSize <= 0
            || pending.ExpectedSize <= 0
            || !IsSha256(pending.PreviousSha256)
            || !IsSha256(pending.ExpectedSha256)
            || (!string.IsNullOrWhiteSpace(pending.PreviousVersion)
                && !ReleaseVersion.TryParse(pending.PreviousVersion, out _))
            || (!string.IsNullOrWhiteSpace(pending.ExpectedVersion)
                && !ReleaseVersion.TryParse(pending.ExpectedVersion, out _)))
        {
            throw new InvalidDataException("Stan oczekującej aktualizacji nie zawiera zaufanych metadanych plików.");
        }

        // The returned path is discarded; only the call itself matters here.
        _ = _stateStore.GetHealthPath(pending.HealthToken);
    }

    private void VerifyBackup(PendingLauncherUpdate pending)
    {
        // A missing backup is reported as FileNotFoundException, separately from the
        // InvalidDataException that VerifyFile throws for a mismatch.
        if (!File.Exists(pending.BackupPath))
        {
            throw new FileNotFoundException("Brakuje uwierzytelnionej kopii launchera do rollbacku.", pending.BackupPath);
        }

        VerifyFile(pending.BackupPath, pending.PreviousSize, pending.PreviousSha256);
    }

    private void RestorePreviousVersion(PendingLauncherUpdate pending)
    {
        VerifyBackup(pending);
        // If the target already holds the previous launcher, nothing is copied. A repeated
        // recovery after an interrupted rollback therefore just falls through to CompleteRollback.
        if (FileMatches(_targetPath, pending.PreviousSize, pending.PreviousSha256))
        {
            return;
        }

        // The backup is copied to a fresh restore folder and that copy is swapped in, so the
        // backup itself stays intact for another attempt if this one fails.
        var restoreRoot = GetSafePath(_updateRoot, Path.Combine("restore", Guid.NewGuid().ToString("N")));
        var restorePath = Path.Combine(restoreRoot, LauncherExeName);
        Directory.CreateDirectory(restoreRoot);
        try
        {
            CopyFileDurably(pending.BackupPath, restorePath);
            VerifyFile(restorePath, pending.PreviousSize, pending.PreviousSha256);
            if (File.Exists(_targetPath))
            {
                File.Replace(restorePath, _targetPath, null, true);
            }
            else
            {
                // A missing target is filled by a move that refuses to overwrite.
                File.Move(restorePath, _targetPath, false);
            }
            VerifyFile(_targetPath, pending.PreviousSize, pending.PreviousSha256);
        }
        finally
        {
            // After a successful replace or move the restore file no longer exists and this delete
            // does nothing. The restore folder itself is left behind.
            File.Delete(restorePath);
        }
    }

    /// <summary>
    /// Turns the backup of the launcher being replaced into the last-known-good copy. The file is
    /// copied to a temporary name, verified and moved into place, and only then is its identity
    /// saved to the state store.
    /// </summary>
    private void PreserveLastKnownGood(PendingLauncherUpdate pending)
    {
        VerifyBackup(pending);
        EnsureInsideRoot(_lastKnownGoodPath, _updateRoot);
        var directory = Path.GetDirectoryName(_lastKnownGoodPath)!;
        Directory.CreateDirectory(directory);
        // The temporary file is created in the target's own folder, so the overwriting move below
        // is a rename within one folder.
        var temporaryPath = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            CopyFileDurably(pending.BackupPath, temporaryPath);
            VerifyFile(temporaryPath, pending.PreviousSize, pending.PreviousSha256);
            File.Move(temporaryPath, _lastKnownGoodPath, true);
            VerifyFile(_lastKnownGoodPath, pending.PreviousSize, pending.PreviousSha256);
            _stateStore.SaveLastKnownGood(new LastKnownGoodLauncher
            {
                Version = pending.PreviousVersion,
                Size = pending.PreviousSize,
                Sha256 = pending.PreviousSha256
            });
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Runs only when the target file is missing. No record and no file means there is nothing to
    /// restore and returns false. A record without a file, or a file without a record, throws.
    /// </summary>
    private bool TryRecoverLastKnownGood()
    {
        if (File.Exists(_targetPath))
        {
            return false;
        }

        EnsureInsideRoot(_lastKnownGoodPath, _updateRoot);
        var identity = _stateStore.LoadLastKnownGood();
        var preservedPayloadExists = File.Exists(_lastKnownGoodPath);
        if (identity is null && !preservedPayloadExists)
        {
            return false;
        }

        if (identity is null || !preservedPayloadExists)
        {
            throw new InvalidDataException("Kopia ostatniej działającej wersji launchera jest niekompletna.");
        }

        // The preserved copy must match its stored identity before it is copied anywhere.
        VerifyFile(_lastKnownGoodPath, identity.Size, identity.Sha256);
        var restoreRoot = GetSafePath(_updateRoot, Path.Combine("restore", Guid.NewGuid().ToString("N")));
        var restorePath = Path.Combine(restoreRoot, LauncherExeName);
        Directory.CreateDirectory(restoreRoot);
        try
        {
            CopyFileDurably(_lastKnownGoodPath, restorePath);
            VerifyFile(restorePath, identity.Size, identity.Sha256);
            // Refuses to overwrite, so a launcher that appeared since the check at the start makes
            // this throw instead of being replaced.
            File.Move(restorePath, _targetPath, false);
            VerifyFile(_targetPath, identity.Size, identity.Sha256);
            // The installed record is updated only when the preserved copy had a known version.
            if (!string.IsNullOrWhiteSpace(identity.Version))
            {
                _stateStore.MarkInstalled(identity.Version, identity.Size, identity.Sha256);
            }

            return true;
        }
        finally
        {
            File.Delete(restorePath);
        }
    }

    /// <summary>
    /// The pending record is deleted first. An interruption after that leaves at most a stale
    /// backup file, not a record that would roll back a healthy update. Backup and folder removal
    /// are best effort.
    /// </summary>
    private void CompleteHealthyUpdate(PendingLauncherUpdate pending)
    {
        _stateStore.DeletePending();
        _stateStore.DeleteHealth(pending.HealthToken);
        DeleteFileBestEffort(pending.BackupPath);
        DeleteEmptyManagedRollbackDirectory(pending.BackupPath);
    }

    private void CompleteRollback(PendingLauncherUpdate pending)
    {
        // The pending record is cleared only after the target is proven to be the previous
        // launcher. A rollback that did not take effect throws here and leaves the record for
        // another attempt.
        VerifyFile(_targetPath, pending.PreviousSize, pending.PreviousSha256);
        _stateStore.DeletePending();
        _stateStore.DeleteHealth(pending.HealthToken);
        DeleteFileBestEffort(pending.BackupPath);
        DeleteEmptyManagedRollbackDirectory(pending.BackupPath);
    }

    private void MarkInstalledIfVerified(PendingLauncherUpdate pending)
    {
        // Without an expected version the state store's installed record is left as it was.
        if (string.IsNullOrWhiteSpace(pending.ExpectedVersion))
        {
            return;
        }

        _stateStore.MarkInstalled(pending.ExpectedVersion, pending.ExpectedSize, pending.ExpectedSha256);
    }

    /// <summary>
    /// Removes the backup's folder only when it sits directly under rollback, has the 48-character
    /// managed name, is not a reparse point and is already empty. The delete is non-recursive, and
    /// listed errors are swallowed.
    /// </summary>
    private void DeleteEmptyManagedRollbackDirectory(string backupPath)
    {
        try
        {
            var rollbackRoot = Path.GetFullPath(Path.Combine(_updateRoot, "rollback"));
            var rollbackDirectory = Path.GetDirectoryName(Path.GetFullPath(backupPath));
            if (rollbackDirectory is null
                || !string.Equals(
                    Directory.GetParent(rollbackDirectory)?.FullName,
                    rollbackRoot,
                    StringComparison.OrdinalIgnoreCase)
                || !IsManagedRollbackDirectoryName(Path.GetFileName(rollbackDirectory))
                || !Directory.Exists(rollbackDirectory)
                || PathContainsReparsePoint(rollbackDirectory)
                || Directory.EnumerateFileSystemEntries(rollbackDirectory).Any())
            {
                return;
            }

            Directory.Delete(rollbackDirectory, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or SecurityException)
        {
        }
    }

    /// <summary>
    /// Accepts only the shape update-root/staging/32-hex-GUID/launcher.download. On false, the out
    /// value is the empty string.
    /// </summary>
    private bool TryGetManagedStagingDirectory(string stagedPath, out string stagingDirectory)
    {
        stagingDirectory = string.Empty;
        try
        {
            var stagingRoot = Path.GetFullPath(Path.Combine(_updateRoot, "staging"));
            var staged = Path.GetFullPath(stagedPath);
            var directory = Path.GetDirectoryName(staged);
            if (directory is null
                || !string.Equals(Path.GetFileName(staged), "launcher.download", StringComparison.Ordinal)
                || !string.Equals(Directory.GetParent(directory)?.FullName, stagingRoot, StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
            {
                return false;
            }

            stagingDirectory = directory;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// An empty folder is deleted. A folder holding exactly one plain file named launcher.download
    /// loses that file and then itself. Any other content leaves the folder untouched. Deletes are
    /// non-recursive, and errors go to the caller.
    /// </summary>
    private static void CleanupManagedStagingDirectory(string stagingDirectory)
    {
        var entries = Directory.GetFileSystemEntries(stagingDirectory);
        if (entries.Length == 0)
        {
            Directory.Delete(stagingDirectory, false);
            return;
        }

        if (entries.Length != 1
            || !string.Equals(Path.GetFileName(entries[0]), "launcher.download", StringComparison.Ordinal)
            || HasReparsePoint(entries[0])
            || Directory.Exists(entries[0]))
        {
            return;
        }

        File.Delete(entries[0]);
        Directory.Delete(stagingDirectory, false);
    }

    /// <summary>
    /// Checks 48 characters: a yyyyMMdd-HHmmss stamp in the first 15, a hyphen at index 15 and a
    /// 32-hex GUID from index 16.
    /// </summary>
    private static bool IsManagedRollbackDirectoryName(string? name)
    {
        return name is not null
            && name.Length == 48
            && name[15] == '-'
            && DateTime.TryParseExact(
                name[..15],
                "yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out _)
            && Guid.TryParseExact(name[16..], "N", out _);
    }

    private static long ReadAvailableFreeSpace(string volumeRoot)
    {
        var drive = new DriveInfo(volumeRoot);
        if (!drive.IsReady)
        {
            // Turned by the caller into the generic free-space IOException, with this exception
            // kept as the inner exception.
            throw new IOException("Wolumin aktualizacji launchera nie jest gotowy.");
        }

        return drive.AvailableFreeSpace;
    }

    private static bool HasReparsePoint(string path)
    {
        // Reads the entry's own attributes. A missing path throws rather than returning false.
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Same walk as EnsureNoReparsePoints, but it returns a flag instead of throwing. Callers use
    /// it where a linked path should be skipped quietly.
    /// </summary>
    private static bool PathContainsReparsePoint(string path)
    {
        var normalized = Path.GetFullPath(path);
        var root = Path.GetPathRoot(normalized)
            ?? throw new InvalidDataException("Ścieżka aktualizacji nie ma katalogu głównego.");
        var current = root;
        foreach (var segment in Path.GetRelativePath(root, normalized).Split(
                     new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                continue;
            }

            if (HasReparsePoint(current))
            {
                return true;
            }
        }

        return false;
    }

    private static FileIdentity ReadFileIdentity(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length <= 0)
        {
            throw new InvalidDataException("Zainstalowany launcher ma nieprawidłowy rozmiar.");
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The hash is returned as uppercase hex, the form later compared and stored as the
        // previous identity.
        return new FileIdentity(file.Length, Convert.ToHexString(SHA256.HashData(stream)));
    }

    /// <summary>
    /// Non-throwing check for a size or content mismatch. A malformed expected hash still throws
    /// InvalidDataException through ParseSha256.
    /// </summary>
    private static bool FileMatches(string path, long expectedSize, string expectedSha256)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != expectedSize)
        {
            return false;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), ParseSha256(expectedSha256));
    }

    private static void CopyFileDurably(string sourcePath, string destinationPath)
    {
        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.SequentialScan);
        // CreateNew makes the copy fail if the destination already exists, so no existing backup
        // or restore file is overwritten.
        using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.WriteThrough);
        source.CopyTo(destination);
        // Flush(true) pushes the data to disk before returning, so the verification and the swaps
        // that follow work on a durable copy.
        destination.Flush(true);
    }

    private static void DeleteFileBestEffort(string path)
    {
        try
        {
            // Only I/O and access errors are swallowed. A leftover backup does not fail a
            // completed update or rollback.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Accepts hex in either case. Non-hex text or any length other than 32 bytes (64 digits)
    /// becomes InvalidDataException.
    /// </summary>
    private static byte[] ParseSha256(string value)
    {
        try
        {
            var bytes = Convert.FromHexString(value);
            if (bytes.Length == 32)
            {
                return bytes;
            }
        }
        catch (FormatException)
        {
        }

        throw new InvalidDataException("Nieprawidłowy SHA-256 pliku launchera.");
    }

    private static string NormalizeSha256(string value)
    {
        // Called only to reject a malformed hash; the bytes are discarded.
        _ = ParseSha256(value);
        return value.ToUpperInvariant();
    }

    private static bool IsSha256(string value)
    {
        // Lighter form check with no parsing. It accepts either case and returns false rather than
        // throwing.
        return value.Length == 64 && value.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// GetFullPath resolves any ".." segments before the containment check, so a relative path that
    /// climbs out of the root is rejected. It also rejects a rooted relative path, which would
    /// replace the root in Path.Combine.
    /// </summary>
    private static string GetSafePath(string root, string relativePath)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var result = Path.GetFullPath(Path.Combine(normalizedRoot, relativePath));
        EnsureInsideRoot(result, normalizedRoot);
        return result;
    }

    private static void EnsureInsideRoot(string path, string root)
    {
        // The trailing separator makes the prefix test stop at a folder boundary. A root ending in
        // update does not accept a sibling such as update2. The comparison ignores case.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var normalizedPath = Path.GetFullPath(path);
        if (!normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Ścieżka aktualizacji opuszcza dozwolony katalog.");
        }

        // Both the root and the path are walked, so a link above the root also fails the check.
        EnsureNoReparsePoints(normalizedRoot);
        EnsureNoReparsePoints(normalizedPath);
    }

    /// <summary>
    /// Walks from the volume root one segment at a time and skips segments that do not exist yet. A
    /// path whose deeper parts are still to be created passes on its existing parts alone.
    /// </summary>
    private static void EnsureNoReparsePoints(string fullPath)
    {
        var normalized = Path.GetFullPath(fullPath);
        var root = Path.GetPathRoot(normalized)
            ?? throw new InvalidDataException("Ścieżka aktualizacji nie ma katalogu głównego.");
        var current = root;
        foreach (var segment in Path.GetRelativePath(root, normalized).Split(
                     new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                continue;
            }

            var attributes = File.GetAttributes(current);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Punkty ponownej analizy nie są dozwolone w ścieżce aktualizacji.");
            }
        }
    }

    /// <summary>
    /// Size and uppercase hex SHA-256 of a file as read from disk.
    /// </summary>
    private sealed record FileIdentity(long Size, string Sha256);
}
