/*
 * Tests launcher installation against a client folder holding an old launcher and a store that
 * accepted release 2.0.0 with the new launcher's size and hash. An install stages the new bytes
 * and leaves a pending record. Finalizing needs a health proof file named by the pending token.
 * Recovery either restores the previous launcher or rolls back. Disk space checks and staging
 * cleanup are tested with injected probes and hand-made folders.
 */
using System.Security.Cryptography;
using System.Text;
using RalveRia.Bootstrapper;

namespace RalveRia.Tests;

public sealed class LauncherInstallerTests : IDisposable
{
    private static readonly byte[] OldLauncher = Encoding.UTF8.GetBytes("launcher 1.0.0");
    private static readonly byte[] NewLauncher = Encoding.UTF8.GetBytes("launcher 2.0.0!");
    private readonly TempFolder _temp = new();
    private readonly BootstrapperStateStore _store;
    private readonly LauncherInstaller _installer;

    public LauncherInstallerTests()
    {
        var client = Directory.CreateDirectory(_temp.Combine("client")).FullName;
        File.WriteAllBytes(Path.Combine(client, "RalveRia Launcher.exe"), OldLauncher);
        _store = new BootstrapperStateStore(_temp.Combine("state"));
        // Install accepts only the identity saved here, so NewLauncher's length and hash must
        // match this state.
        _store.SaveState(new LauncherUpdateManifest
        {
            Version = "2.0.0",
            ReleaseId = "release-2",
            SignedManifestSha256 = new string('A', 64),
            File = new LauncherUpdateFile { Size = NewLauncher.Length, Sha256 = Sha256(NewLauncher) }
        });
        _installer = new LauncherInstaller(client, _store);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Convert.ToHexString yields uppercase hex.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private PendingLauncherUpdate InstallNewLauncher()
    {
        var staged = _installer.CreateStagingPath();
        File.WriteAllBytes(staged, NewLauncher);
        // Stages through the installer's own path so the file sits where Install and cleanup look
        // for it.
        return _installer.Install(staged, NewLauncher.Length, Sha256(NewLauncher), "2.0.0");
    }

    [Fact]
    public void Install_FinalizesOnTheHealthProofAndLaterRestoresTheLastKnownGood()
    {
        var pending = InstallNewLauncher();
        // Any file written at the token's health path serves as the proof.
        var proof = _store.GetHealthPath(pending.HealthToken);
        Directory.CreateDirectory(Path.GetDirectoryName(proof)!);
        File.WriteAllText(proof, "ok");

        _installer.FinalizeHealthy(pending);

        Assert.Equal(NewLauncher, File.ReadAllBytes(_installer.TargetPath));
        Assert.True(_store.TryGetInstalledIdentity(out var installed));
        Assert.Equal("2.0.0", installed.Version);
        // The launcher replaced by the install becomes last-known-good, recorded by its hash.
        Assert.Equal(Sha256(OldLauncher), _store.LoadLastKnownGood()!.Sha256);
        Assert.Null(_store.LoadPending());

        // With the target gone and no pending record left, recovery restores the last-known-good
        // bytes and returns true.
        File.Delete(_installer.TargetPath);
        Assert.True(_installer.RecoverOrFinalizePending());
        Assert.Equal(OldLauncher, File.ReadAllBytes(_installer.TargetPath));
    }

    [Fact]
    public void RecoverOrFinalizePending_RollsBackWithoutAHealthProof()
    {
        // No health proof is written, so recovery treats the install as failed.
        InstallNewLauncher();

        Assert.True(_installer.RecoverOrFinalizePending());

        Assert.Equal(OldLauncher, File.ReadAllBytes(_installer.TargetPath));
        Assert.Null(_store.LoadPending());
        Assert.False(_store.TryGetInstalledIdentity(out _));
    }

    [Fact]
    public void EnsureSufficientDiskSpace_NeedsThePackageTwoLauncherCopiesAndTheReserve()
    {
        // OldLauncher is 14 bytes, so the need is 100 + 28 + reserve. A probe returning exactly
        // this passes; one byte less fails.
        var required = 100 + OldLauncher.Length * 2L + LauncherInstaller.DiskSpaceReserveBytes;

        _installer.EnsureSufficientDiskSpace(100, _ => required);
        Assert.Throws<IOException>(() => _installer.EnsureSufficientDiskSpace(100, _ => required - 1));
        // A probe that throws is reported as IOException as well.
        Assert.Throws<IOException>(() => _installer.EnsureSufficientDiskSpace(100, _ => throw new UnauthorizedAccessException()));
    }

    [Fact]
    public void CleanupOrphanedStagingDirectories_RemovesOnlyPlainDownloads()
    {
        var download = _installer.CreateStagingPath();
        File.WriteAllText(download, "partial");
        var foreign = _installer.CreateStagingPath();
        // This staging folder gets no download, only an extra file, so cleanup must keep it.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(foreign)!, "other.txt"), "kept");

        _installer.CleanupOrphanedStagingDirectories();

        Assert.False(Directory.Exists(Path.GetDirectoryName(download)));
        Assert.True(Directory.Exists(Path.GetDirectoryName(foreign)));
    }
}
