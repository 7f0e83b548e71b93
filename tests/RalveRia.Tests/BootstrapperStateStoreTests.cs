/*
 * Tests the bootstrapper's state store against an accepted release saved under a temp folder.
 * Marking an install must match that release's version, size and hash exactly. A damaged state
 * file counts as no state, while a damaged pending record or an escaping health token raises.
 */
using RalveRia.Bootstrapper;

namespace RalveRia.Tests;

public sealed class BootstrapperStateStoreTests
{
    /// <summary>
    /// Uppercase hex; the saved state holds the lowercase form, yet the first test expects
    /// MarkInstalled to accept it and the identity to keep the uppercase text passed in.
    /// </summary>
    private static readonly string FileSha256 = new('B', 64);

    /// <summary>
    /// The saved release is version as given, 10 bytes, with FileSha256 lowercased; the marking
    /// tests compare against these values.
    /// </summary>
    private static BootstrapperStateStore StoreWithVersion(TempFolder temp, string version)
    {
        var store = new BootstrapperStateStore(temp.Combine("state"));
        store.SaveState(new LauncherUpdateManifest
        {
            Version = version,
            ReleaseId = "release",
            SignedManifestSha256 = new string('a', 64),
            File = new LauncherUpdateFile { Size = 10, Sha256 = FileSha256.ToLowerInvariant() }
        });
        return store;
    }

    [Fact]
    public void MarkInstalled_RecordsTheAcceptedRelease()
    {
        using var temp = new TempFolder();
        var store = StoreWithVersion(temp, "2.0");

        store.MarkInstalled("2.0", 10, FileSha256);

        Assert.True(store.TryGetInstalledIdentity(out var installed));
        Assert.Equal(("2.0", 10L, FileSha256), (installed.Version, installed.Size, installed.Sha256));
        Assert.Equal("2.0", store.LoadState()!.HighestVersion);
    }

    /// <summary>
    /// Each row differs from the accepted release in one field: version 2.1, a hash of 'C' digits,
    /// or size 11.
    /// </summary>
    [Theory]
    [InlineData("2.1", 10, "B")]
    [InlineData("2.0", 10, "C")]
    [InlineData("2.0", 11, "B")]
    public void MarkInstalled_RefusesAnotherIdentityThanTheAcceptedOne(string version, long size, string hashDigit)
    {
        using var temp = new TempFolder();
        var store = StoreWithVersion(temp, "2.0");

        Assert.Throws<InvalidDataException>(() => store.MarkInstalled(version, size, new string(hashDigit[0], 64)));
        // A refused mark must leave no installed identity behind.
        Assert.False(store.TryGetInstalledIdentity(out _));
    }

    [Fact]
    public void StateFiles_ADamagedStateIsIgnoredButADamagedPendingRecordIsNot()
    {
        using var temp = new TempFolder();
        var store = StoreWithVersion(temp, "2.0");
        // Both files are overwritten after the store has saved, so the loads below read the
        // damaged text.
        File.WriteAllText(store.StatePath, "{not json");
        File.WriteAllText(store.PendingPath, "{not json");

        Assert.Null(store.LoadState());
        Assert.Throws<InvalidDataException>(() => store.LoadPending());
        Assert.Throws<InvalidDataException>(() => store.GetHealthPath("../escape"));
    }
}
