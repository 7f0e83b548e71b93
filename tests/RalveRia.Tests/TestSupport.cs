/*
 * Shared test helpers: a temp folder deleted on dispose, a loopback HTTP server returning fixed
 * bytes per path, and a signer that builds manifests and signature files with a fresh P-256 key.
 * The update tests wire them together. ManifestSigner.Files maps the paths the client requests to
 * bytes, LoopbackServer serves that map, and TrustedKeys hands the client the matching public key.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalveRia.Tests;

/// <summary>Tests that set process-wide environment variables run one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

/// <summary>A fresh folder under the temp folder, deleted at the end of the test.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ralveria-test-").FullName;

    /// <summary>
    /// Prepends the folder path to the given parts with a collection expression before combining.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    /// <summary>
    /// A recursive delete removes everything the test created inside.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>Serves fixed files over loopback HTTP.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Dictionary<string, byte[]> files)
    {
        // Binding port 0 lets the system pick a free port; it is released at once and its number
        // given to HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        // Serves requests in the background until the listener closes. Each request is answered by
        // its absolute path, or with 404.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    // Closing the listener makes the pending wait throw; the filter turns only
                    // that case into a quiet return.
                    return;
                }

                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                // Closing each response sends it and ends the request.
                context.Response.Close();
            }
        });
    }

    public Uri BaseUri { get; }

    public void Dispose() => _listener.Close();
}

/// <summary>Signs launcher manifests with a fresh P-256 key, as the update server does.</summary>
public sealed class ManifestSigner : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// A new dictionary on each call, mapping the key id test-key to the public key as
    /// SubjectPublicKeyInfo PEM.
    /// </summary>
    public Dictionary<string, string> TrustedKeys => new() { ["test-key"] = _key.ExportSubjectPublicKeyInfoPem() };

    public static byte[] Manifest(string version, byte[] payload, string url = "files/launcher.exe",
        DateTimeOffset? publishedAtUtc = null, DateTimeOffset? expiresAtUtc = null)
    {
        // By default the manifest was published a minute ago and expires a day after publication,
        // so it verifies as current.
        var published = publishedAtUtc ?? DateTimeOffset.UtcNow.AddMinutes(-1);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            releaseId = "release-" + version,
            version,
            minimumBootstrapperVersion = "1.0",
            publishedAtUtc = published,
            expiresAtUtc = expiresAtUtc ?? published.AddDays(1),
            file = new { name = "RalveRia Launcher.exe", url, size = payload.Length, sha256 = Convert.ToHexString(SHA256.HashData(payload)) }
        });
    }

    /// <summary>
    /// Signs the exact manifest bytes with SHA-256 and DER-encoded ECDSA, then wraps the base64
    /// value in the signature JSON. With $$, single braces are literal and only {{...}}
    /// interpolates.
    /// </summary>
    public byte[] Sign(byte[] manifest, string keyId = "test-key") => Encoding.UTF8.GetBytes(
        $$"""{"schemaVersion":1,"signatures":[{"keyId":"{{keyId}}","algorithm":"ECDSA-P256-SHA256","value":"{{Convert.ToBase64String(
            _key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))}}"}]}""");

    /// <summary>The manifest, its signature and the payload at the paths the update client asks for.</summary>
    public Dictionary<string, byte[]> Files(byte[] manifest, byte[] payload, byte[]? signature = null) => new()
    {
        ["/manifest.json"] = manifest,
        ["/manifest.json.sig"] = signature ?? Sign(manifest),
        ["/files/launcher.exe"] = payload
    };

    public void Dispose() => _key.Dispose();
}
