/*
 * Tests manifest verification directly on bytes, without a server. A manifest signed by a fresh
 * key passes and resolves its file URL against the manifest URL. Each Refuses row breaks one rule
 * and must raise InvalidDataException.
 */
using System.Text;
using RalveRia.Bootstrapper;

namespace RalveRia.Tests;

public sealed class ManifestVerifierTests
{
    private static readonly Uri ManifestUri = new("http://127.0.0.1:8080/launcher/manifest.json");
    private static readonly byte[] Payload = Encoding.UTF8.GetBytes("launcher 2.0.0");

    [Fact]
    public void Verify_AcceptsAManifestSignedByATrustedKey()
    {
        using var signer = new ManifestSigner();
        var manifest = ManifestSigner.Manifest("2.0.0", Payload);

        var verified = ManifestVerifier.Verify(manifest, signer.Sign(manifest), ManifestUri, signer.TrustedKeys,
            new Version(1, 0), new Version(1, 0), null!);

        Assert.Equal("2.0.0", verified.Version);
        // 64 hex characters, the length of a SHA-256 digest.
        Assert.Equal(64, verified.SignedManifestSha256.Length);
        // The relative file URL resolves against the manifest's folder, giving
        // /launcher/files/launcher.exe.
        Assert.Equal(new Uri("http://127.0.0.1:8080/launcher/files/launcher.exe"), ManifestVerifier.ResolveFileUri(verified, ManifestUri));
    }

    [Theory]
    [InlineData("changed byte")]
    [InlineData("unknown key only")]
    [InlineData("expired")]
    [InlineData("older than state")]
    [InlineData("file on another host")]
    [InlineData("plain http to another host")]
    public void Verify_Refuses(string fault)
    {
        using var signer = new ManifestSigner();
        var manifest = fault switch
        {
            "expired" => ManifestSigner.Manifest("2.0.0", Payload, publishedAtUtc: DateTimeOffset.UtcNow.AddDays(-30),
                expiresAtUtc: DateTimeOffset.UtcNow.AddDays(-1)),
            "file on another host" => ManifestSigner.Manifest("2.0.0", Payload, url: "http://127.0.0.2:8080/launcher.exe"),
            _ => ManifestSigner.Manifest("2.0.0", Payload)
        };
        // Only test-key is listed in TrustedKeys, so a signature under other-key has no matching
        // key.
        var signature = signer.Sign(manifest, fault == "unknown key only" ? "other-key" : "test-key");
        if (fault == "changed byte")
        {
            // Flips the low bit of the second-to-last byte after signing. The JSON ends in "}}",
            // so that '}' becomes '|' and the signature no longer matches.
            manifest[^2] ^= 1;
        }

        var uri = fault == "plain http to another host" ? new Uri("http://updates.example/manifest.json") : ManifestUri;
        // A saved highest version of 3.0 makes 2.0.0 a downgrade.
        var state = fault == "older than state" ? new LauncherUpdateState { HighestVersion = "3.0" } : null;

        Assert.Throws<InvalidDataException>(() => ManifestVerifier.Verify(manifest, signature, uri, signer.TrustedKeys,
            new Version(1, 0), new Version(1, 0), state!));
    }
}
