/*
 * Tests the update client against a loopback HTTP server that serves a signed manifest, its
 * signature and a payload. The client verifies the manifest with the signer's public key, then
 * downloads the payload to a destination path. The tests check the saved bytes, the version kept
 * in state, and that a mismatched payload leaves no file.
 */
using System.Security.Cryptography;
using System.Text;
using RalveRia.Bootstrapper;

namespace RalveRia.Tests;

public sealed class LauncherUpdateClientTests
{
    [Fact]
    public async Task CheckAndDownload_FetchTheSignedLauncherAndSaveTheState()
    {
        using var temp = new TempFolder();
        using var signer = new ManifestSigner();
        var payload = Encoding.UTF8.GetBytes("launcher 2.0.0");
        using var server = new LoopbackServer(signer.Files(ManifestSigner.Manifest("2.0.0", payload), payload));
        var installed = temp.Combine("RalveRia Launcher.exe");
        File.WriteAllText(installed, "launcher 1.0.0");
        var store = new BootstrapperStateStore(temp.Combine("state"));
        using var http = new HttpClient();
        var client = new LauncherUpdateClient(http, new Uri(server.BaseUri, "manifest.json"), store, signer.TrustedKeys);

        // CheckAsync is expected to find release 2.0.0 and return its package.
        var package = await client.CheckAsync(installed, new Version(1, 0), new Version(1, 0), CancellationToken.None);
        // The download folder does not exist yet; the download is expected to create it.
        var destination = temp.Combine("download", "launcher.download");
        await client.DownloadAsync(package!, destination, null, CancellationToken.None);

        Assert.Equal(payload, File.ReadAllBytes(destination));
        // Checking and downloading leave 2.0.0 as the highest version in state.
        Assert.Equal("2.0.0", store.LoadState()!.HighestVersion);
    }

    /// <summary>
    /// The first row is longer than the manifest's size; the second keeps the same 14 bytes with
    /// one changed, so only the hash differs.
    /// </summary>
    [Theory]
    [InlineData("launcher 2.0.0 and more")]
    [InlineData("launcher 2.0.X")]
    public async Task Download_RefusesAPayloadOfAnotherSizeOrHash(string served)
    {
        using var temp = new TempFolder();
        using var signer = new ManifestSigner();
        var manifest = ManifestSigner.Manifest("2.0.0", Encoding.UTF8.GetBytes("launcher 2.0.0"));
        using var server = new LoopbackServer(signer.Files(manifest, Encoding.UTF8.GetBytes(served)));
        var store = new BootstrapperStateStore(temp.Combine("state"));
        using var http = new HttpClient();
        var client = new LauncherUpdateClient(http, new Uri(server.BaseUri, "manifest.json"), store, signer.TrustedKeys);
        var package = await client.CheckAsync(new Version(1, 0), new Version(1, 0), CancellationToken.None);
        var destination = temp.Combine("launcher.download");

        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(package!, destination, null, CancellationToken.None));
        // A refused download must not leave the destination file behind.
        Assert.False(File.Exists(destination));
    }
}
