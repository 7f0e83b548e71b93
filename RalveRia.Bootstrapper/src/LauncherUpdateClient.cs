/*
 * Checks a signed launcher manifest against the installed launcher and downloads the launcher
 * payload with bounded retries, deadlines and integrity checks. CheckAsync fetches the manifest
 * and its ".sig" companion under one shared metadata deadline, verifies them through
 * ManifestVerifier with the stored state, saves the result, then decides whether a package is
 * needed. DownloadAsync streams the payload to disk while hashing it and rejects any size or
 * SHA-256 mismatch. Both paths make up to three attempts, each with its own timeout linked inside
 * an overall one. A per-read inactivity timer turns a stalled stream into a retryable
 * HttpRequestException.
 */
using RalveRia.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RalveRia.Bootstrapper;

/// <summary>
/// Pairs the verified manifest with the absolute payload address resolved against the manifest URI;
/// CheckAsync returns it and DownloadAsync consumes it.
/// </summary>
public sealed record LauncherUpdatePackage(LauncherUpdateManifest Manifest, Uri FileUri);

/// <summary>
/// ValidateTimeouts requires each attempt timeout to be positive and each overall timeout to be at
/// least its attempt timeout.
/// </summary>
public sealed record LauncherUpdateTimeouts(
    TimeSpan MetadataAttemptTimeout,
    TimeSpan MetadataOverallTimeout,
    TimeSpan PayloadAttemptTimeout,
    TimeSpan PayloadOverallTimeout)
{
    /// <summary>
    /// Also used when the constructor gets null, but then the payload values here are ignored in
    /// favour of size-based budgets; only passing this instance explicitly makes the 10 and 35
    /// minute payload limits apply.
    /// </summary>
    public static LauncherUpdateTimeouts Default { get; } = new(
        TimeSpan.FromSeconds(12),
        TimeSpan.FromSeconds(77),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(35));
}

public sealed class LauncherUpdateClient
{
    /// <summary>
    /// Shared by the metadata and payload retry loops and used as the multiplier in the size-based
    /// overall budget.
    /// </summary>
    private const int MaximumDownloadAttempts = 3;
    /// <summary>
    /// Assumed slowest acceptable throughput (64 KiB/s) used to scale the default payload attempt
    /// timeout with file size.
    /// </summary>
    private const long MinimumPayloadBytesPerSecond = 64 * 1024;
    private static readonly TimeSpan PayloadAttemptGrace = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PayloadOverallGrace = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Applies to each single read, not to the whole transfer, so a slow but steady stream is not
    /// cut off by it.
    /// </summary>
    private static readonly TimeSpan NetworkInactivityTimeout = TimeSpan.FromSeconds(60);
    private readonly HttpClient _httpClient;
    private readonly Uri _manifestUri;
    private readonly BootstrapperStateStore _stateStore;
    private readonly IReadOnlyDictionary<string, string> _trustedPublicKeys;
    private readonly LauncherUpdateTimeouts _timeouts;
    private readonly bool _useSizeAwarePayloadTimeouts;

    public LauncherUpdateClient(
        HttpClient httpClient,
        Uri manifestUri,
        BootstrapperStateStore stateStore,
        IReadOnlyDictionary<string, string> trustedPublicKeys,
        LauncherUpdateTimeouts? timeouts = null)
    {
        _httpClient = httpClient;
        _manifestUri = manifestUri;
        _stateStore = stateStore;
        _trustedPublicKeys = trustedPublicKeys;
        // Supplying any timeouts turns off size-based payload budgets, so the given payload limits
        // are used as they are.
        _useSizeAwarePayloadTimeouts = timeouts is null;
        _timeouts = timeouts ?? LauncherUpdateTimeouts.Default;
        ValidateTimeouts(_timeouts);
    }

    public async Task<LauncherUpdatePackage?> CheckAsync(
        Version installedVersion,
        Version bootstrapperVersion,
        CancellationToken cancellationToken)
        => await CheckCoreAsync(null, installedVersion, bootstrapperVersion, cancellationToken);

    public async Task<LauncherUpdatePackage?> CheckAsync(
        string installedLauncherPath,
        Version installedVersion,
        Version bootstrapperVersion,
        CancellationToken cancellationToken)
    {
        // The path is made absolute before use, so a relative path is resolved against the current
        // directory at call time.
        ArgumentException.ThrowIfNullOrWhiteSpace(installedLauncherPath);
        return await CheckCoreAsync(
            Path.GetFullPath(installedLauncherPath),
            installedVersion,
            bootstrapperVersion,
            cancellationToken);
    }

    private async Task<LauncherUpdatePackage?> CheckCoreAsync(
        string? installedLauncherPath,
        Version installedVersion,
        Version bootstrapperVersion,
        CancellationToken cancellationToken)
    {
        // One deadline covers both downloads together, including their retries and backoff delays,
        // so a slow manifest leaves less time for the signature.
        using var overallTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        overallTimeout.CancelAfter(_timeouts.MetadataOverallTimeout);

        var manifestBytes = await DownloadBytesWithLimitAsync(
            _manifestUri,
            maximumBytes: 65_536,
            _timeouts.MetadataAttemptTimeout,
            overallTimeout.Token,
            cancellationToken);

        // The signature sits next to the manifest, e.g. a path ending "/manifest.json" becomes
        // "/manifest.json.sig" on the same host.
        var signatureUri = new UriBuilder(_manifestUri)
        {
            Path = _manifestUri.AbsolutePath + ".sig",
        }.Uri;
        var signature = await DownloadBytesWithLimitAsync(
            signatureUri,
            maximumBytes: 16_384,
            _timeouts.MetadataAttemptTimeout,
            overallTimeout.Token,
            cancellationToken);

        var storedState = _stateStore.LoadState();
        var manifest = ManifestVerifier.Verify(
            manifestBytes,
            signature,
            _manifestUri,
            _trustedPublicKeys,
            installedVersion,
            bootstrapperVersion,
            storedState);
        // The verified manifest is saved before the version decision, so it is stored even when no
        // update is returned.
        _stateStore.SaveState(manifest);

        var comparison = ReleaseVersion.Compare(
            ReleaseVersion.Parse(manifest.Version),
            installedVersion);
        // A manifest older than the installed version never produces a package.
        if (comparison < 0)
        {
            return null;
        }

        // When the file on disk already matches the manifest's size and hash, no download is
        // offered, even if installedVersion reports something older.
        if (installedLauncherPath is not null
            && InstalledFileMatchesManifest(installedLauncherPath, manifest.File))
        {
            _stateStore.MarkInstalled(manifest);
            return null;
        }

        // Without a path a same-version manifest cannot be compared to the file on disk, so
        // nothing is offered; with a path, a same-version manifest whose hash differs yields a
        // package, which repairs the install.
        if (comparison == 0 && installedLauncherPath is null)
        {
            return null;
        }

        return new LauncherUpdatePackage(
            manifest,
            ManifestVerifier.ResolveFileUri(manifest, _manifestUri));
    }

    public async Task DownloadAsync(
        LauncherUpdatePackage package,
        string destinationPath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Size-based budgets apply only when the constructor received no timeouts.
        var (payloadAttemptTimeout, payloadOverallTimeout) = _useSizeAwarePayloadTimeouts
            ? CalculateDefaultPayloadTimeoutBudget(package.Manifest.File.Size)
            : (_timeouts.PayloadAttemptTimeout, _timeouts.PayloadOverallTimeout);
        using var overallTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        overallTimeout.CancelAfter(payloadOverallTimeout);

        try
        {
            for (var attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
            {
                // DownloadOnceAsync opens the file with FileMode.CreateNew, which fails if the
                // file exists, so any leftover must be removed before each attempt.
                DeleteFileIfExists(destinationPath);

                try
                {
                    // Each attempt gets its own timer linked to the overall deadline, so whichever
                    // fires first cancels it.
                    using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(overallTimeout.Token);
                    attemptTimeout.CancelAfter(payloadAttemptTimeout);
                    await DownloadOnceAsync(
                        package,
                        destinationPath,
                        progress,
                        attemptTimeout.Token);
                    return;
                }
                catch (Exception exception)
                    when (attempt < MaximumDownloadAttempts
                        && IsRetryableDownloadFailure(exception, overallTimeout.Token, cancellationToken))
                {
                    // Backoff is 250 ms after the first failure and 500 ms after the second; the
                    // delay observes the overall deadline, so expiry here throws out of the loop.
                    // Failures on the third attempt, or ones not retryable, skip this block and
                    // propagate.
                    DeleteFileIfExists(destinationPath);
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(250 * attempt),
                        overallTimeout.Token);
                }
            }
        }
        catch
        {
            // Every failure, including cancellation and hash mismatch, removes the partial file;
            // delete errors are swallowed so the original exception is rethrown.
            DeleteFileBestEffort(destinationPath);
            throw;
        }
    }

    internal static (TimeSpan AttemptTimeout, TimeSpan OverallTimeout)
        CalculateDefaultPayloadTimeoutBudget(long payloadSize)
    {
        // Sizes outside 1..MaximumLauncherSize are rejected before any arithmetic, which keeps the
        // checked multiplications in range for valid manifests.
        if (payloadSize <= 0 || payloadSize > ManifestVerifier.MaximumLauncherSize)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadSize));
        }

        // Ceiling division gives whole seconds at 64 KiB/s; e.g. 10,485,760 bytes give 160 s, plus
        // 300 s grace, making a 460 s attempt and 3 × 460 + 120 = 1500 s overall.
        var attemptTimeout = TimeSpan.FromSeconds(
            checked(payloadSize + MinimumPayloadBytesPerSecond - 1)
            / MinimumPayloadBytesPerSecond)
            + PayloadAttemptGrace;
        var overallTimeout = TimeSpan.FromTicks(checked(attemptTimeout.Ticks * MaximumDownloadAttempts))
            + PayloadOverallGrace;
        return (attemptTimeout, overallTimeout);
    }

    private async Task DownloadOnceAsync(
        LauncherUpdatePackage package,
        string destinationPath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Reading headers only lets the body be streamed and size-checked instead of buffered
        // whole in memory.
        using var response = await _httpClient.GetAsync(
            package.FileUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        // A declared Content-Length must equal the manifest size exactly; a missing header is
        // allowed and the size is enforced while reading.
        if (response.Content.Headers.ContentLength is { } declaredLength
            && declaredLength != package.Manifest.File.Size)
        {
            throw new InvalidDataException("Serwer zwrócił nieprawidłowy rozmiar launchera.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        long downloaded = 0;
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Stream input;
        // Wrapping the IOException as HttpRequestException makes a broken connection count as
        // retryable.
        try
        {
            input = await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch (IOException exception)
        {
            throw new HttpRequestException(
                "Połączenie zostało przerwane przed pobraniem launchera.",
                exception);
        }

        await using (var networkInput = input)
        {
            // WriteThrough and the later disk flush push the bytes to storage before the hash is
            // checked.
            await using var output = new FileStream(
                destinationPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81_920,
                FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous);

            var buffer = new byte[81_920];
            int read;
            while ((read = await ReadNetworkAsync(networkInput, buffer, cancellationToken)) > 0)
            {
                downloaded += read;
                // The limit is checked before hashing and writing, so excess bytes never reach the
                // file.
                if (downloaded > package.Manifest.File.Size || downloaded > ManifestVerifier.MaximumLauncherSize)
                {
                    throw new InvalidDataException("Pobrany launcher przekroczył dozwolony rozmiar.");
                }

                hasher.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // Reports a percentage; e.g. 5,242,880 of 10,485,760 bytes gives 50.
                progress?.Report(downloaded * 100d / package.Manifest.File.Size);
            }

            await output.FlushAsync(cancellationToken);
            output.Flush(flushToDisk: true);
        }

        // Catches a body that ended early; this and the hash failure are InvalidDataException,
        // which is never retried.
        if (downloaded != package.Manifest.File.Size)
        {
            throw new InvalidDataException("Pobrany launcher ma nieprawidłowy rozmiar.");
        }

        var actualHash = hasher.GetHashAndReset();
        var expectedHash = Convert.FromHexString(package.Manifest.File.Sha256);
        // FixedTimeEquals also returns false when the lengths differ, so a hash of the wrong
        // length fails here.
        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
        {
            throw new InvalidDataException("Pobrany launcher ma nieprawidłowy SHA-256.");
        }
    }

    /// <summary>
    /// Same retry rules as DownloadAsync but collects the body in memory; overallToken is shared by
    /// the manifest and signature calls from CheckCoreAsync.
    /// </summary>
    private async Task<byte[]> DownloadBytesWithLimitAsync(
        Uri uri,
        long maximumBytes,
        TimeSpan attemptTimeoutValue,
        CancellationToken overallToken,
        CancellationToken callerToken)
    {
        for (var attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
        {
            try
            {
                using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(overallToken);
                attemptTimeout.CancelAfter(attemptTimeoutValue);
                return await DownloadBytesOnceAsync(uri, maximumBytes, attemptTimeout.Token);
            }
            catch (Exception exception)
                when (attempt < MaximumDownloadAttempts
                    && IsRetryableDownloadFailure(exception, overallToken, callerToken))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), overallToken);
            }
        }

        throw new IOException("Wyczerpano próby pobrania metadanych launchera.");
    }

    private async Task<byte[]> DownloadBytesOnceAsync(
        Uri uri,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        // A declared length over the limit is rejected before reading; an undeclared one is
        // bounded by the running count below.
        if (response.Content.Headers.ContentLength is { } declaredLength && declaredLength > maximumBytes)
        {
            throw new InvalidDataException("Odpowiedź serwera aktualizacji jest zbyt duża.");
        }

        Stream input;
        try
        {
            input = await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch (IOException exception)
        {
            throw new HttpRequestException(
                "Połączenie zostało przerwane przed pobraniem metadanych launchera.",
                exception);
        }

        await using var networkInput = input;
        using var output = new MemoryStream();
        var buffer = new byte[16_384];
        long totalBytes = 0;
        int read;
        while ((read = await ReadNetworkAsync(networkInput, buffer, cancellationToken)) > 0)
        {
            totalBytes += read;
            // Checked per chunk before writing, e.g. a manifest body reaching 65,537 bytes is
            // rejected at that read.
            if (totalBytes > maximumBytes)
            {
                throw new InvalidDataException("Odpowiedź serwera aktualizacji jest zbyt duża.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }

        // Copies the collected bytes out; the MemoryStream is disposed on return.
        return output.ToArray();
    }

    private static async ValueTask<int> ReadNetworkAsync(
        Stream input,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        // A new timer per read measures how long one read waits for data.
        using var inactivityTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        inactivityTimeout.CancelAfter(NetworkInactivityTimeout);
        // If the caller's token (the attempt or overall timer) fired, the cancellation propagates
        // unchanged; only expiry of the inactivity timer alone becomes an HttpRequestException.
        try
        {
            return await input.ReadAsync(buffer, inactivityTimeout.Token);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HttpRequestException(
                "Połączenie nie przesłało danych launchera przez 60 sekund.",
                exception);
        }
        catch (IOException exception)
        {
            throw new HttpRequestException(
                "Połączenie zostało przerwane podczas pobierania launchera.",
                exception);
        }
    }

    /// <summary>
    /// Attempt-timer cancellations and HTTP failures are retryable; once the overall deadline or
    /// the caller has cancelled, nothing is. Other exceptions, such as size or hash errors and
    /// local file IOExceptions, are never retried.
    /// </summary>
    private static bool IsRetryableDownloadFailure(
        Exception exception,
        CancellationToken overallToken,
        CancellationToken callerToken)
        => !overallToken.IsCancellationRequested
            && !callerToken.IsCancellationRequested
            && exception is HttpRequestException or OperationCanceledException;

    /// <summary>
    /// A missing file or a size mismatch returns false without hashing; only a same-size file is
    /// read in full and hashed.
    /// </summary>
    private static bool InstalledFileMatchesManifest(
        string installedLauncherPath,
        LauncherUpdateFile expectedFile)
    {
        if (!File.Exists(installedLauncherPath))
        {
            return false;
        }

        var metadata = new FileInfo(installedLauncherPath);
        if (metadata.Length != expectedFile.Size)
        {
            return false;
        }

        using var stream = new FileStream(
            installedLauncherPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        var actualHash = SHA256.HashData(stream);
        var expectedHash = Convert.FromHexString(expectedFile.Sha256);
        return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
    }

    private static void ValidateTimeouts(LauncherUpdateTimeouts timeouts)
    {
        if (timeouts.MetadataAttemptTimeout <= TimeSpan.Zero
            || timeouts.MetadataOverallTimeout < timeouts.MetadataAttemptTimeout
            || timeouts.PayloadAttemptTimeout <= TimeSpan.Zero
            || timeouts.PayloadOverallTimeout < timeouts.PayloadAttemptTimeout)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeouts),
                "Budżety czasu aktualizacji launchera są nieprawidłowe.");
        }
    }

    /// <summary>
    /// Unlike DeleteFileBestEffort, this lets delete failures propagate, which aborts the download
    /// loop.
    /// </summary>
    private static void DeleteFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Swallows only IO and access errors, so cleanup never replaces the exception that triggered
    /// it.
    /// </summary>
    private static void DeleteFileBestEffort(string path)
    {
        try
        {
            DeleteFileIfExists(path);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
