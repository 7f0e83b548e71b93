/*
 * Hashes the client files a guard policy names and later compares them with that baseline. Capture
 * records every required file, which must exist, and every optional file that does; Verify reports
 * a baseline file that is gone as missing and one whose length or SHA-256 changed as changed. A
 * listed path that is rooted or leads out of the client directory is refused.
 */
using System.Security.Cryptography;
using RalveRia.Launcher.Models;

namespace RalveRia.Launcher.Services;

public sealed class GuardFileIntegrityService
{
    public async Task<GuardIntegrityBaseline> CaptureAsync(
        string clientDirectory,
        GuardPolicy policy,
        CancellationToken cancellationToken)
    {
        var files = new Dictionary<string, GuardFileSnapshot>(StringComparer.OrdinalIgnoreCase);
        var entries = policy.RequiredIntegrityFiles.Select(path => (path, required: true))
            .Concat(policy.OptionalIntegrityFiles.Select(path => (path, required: false)));
        foreach (var (relativePath, required) in entries)
        {
            var fullPath = ResolveInside(clientDirectory, relativePath);
            if (!File.Exists(fullPath))
            {
                // The relative path becomes the subject of the guard's missing-file finding.
                if (required)
                {
                    throw new FileNotFoundException("A required client file is missing.", relativePath);
                }

                continue;
            }

            files[relativePath] = await SnapshotAsync(fullPath, relativePath, cancellationToken);
        }

        return new GuardIntegrityBaseline(files);
    }

    public async Task<IReadOnlyList<GuardDetection>> VerifyAsync(
        string clientDirectory,
        GuardIntegrityBaseline baseline,
        CancellationToken cancellationToken)
    {
        var detections = new List<GuardDetection>();
        foreach (var expected in baseline.Files.Values)
        {
            var fullPath = ResolveInside(clientDirectory, expected.RelativePath);
            if (!File.Exists(fullPath))
            {
                detections.Add(new GuardDetection(DateTimeOffset.UtcNow, "GRD-FILE-MISSING", GuardSeverity.Critical,
                    expected.RelativePath));
                continue;
            }

            var actual = await SnapshotAsync(fullPath, expected.RelativePath, cancellationToken);
            if (actual.Length != expected.Length
                || !string.Equals(actual.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                detections.Add(new GuardDetection(DateTimeOffset.UtcNow, "GRD-FILE-CHANGED", GuardSeverity.High,
                    expected.RelativePath, actual.Sha256));
            }
        }

        return detections;
    }

    private static string ResolveInside(string clientDirectory, string relativePath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientDirectory)) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        if (Path.IsPathRooted(relativePath) || !fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A guarded client file lies outside the client directory.");
        }

        return fullPath;
    }

    private static async Task<GuardFileSnapshot> SnapshotAsync(
        string fullPath,
        string relativePath,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return new GuardFileSnapshot(relativePath, stream.Length, Convert.ToHexString(hash));
    }
}
