/*
 * Describes how a file-integrity guard runs and records what it finds: a policy with scan timing,
 * client files to hash and denylists, plus detection, file snapshot and baseline records. Validate
 * checks a loaded policy against fixed limits and throws InvalidDataException at the first one it
 * breaks.
 */
namespace RalveRia.Launcher.Models;

public sealed partial class GuardPolicy
{
    public bool Enabled { get; init; }
    public GuardMode Mode { get; init; }
    public TimeSpan ScanInterval { get; init; }
    public TimeSpan IntegrityInterval { get; init; }
    public IReadOnlyList<string> RequiredIntegrityFiles { get; init; } = [];
    public IReadOnlyList<string> OptionalIntegrityFiles { get; init; } = [];
    public bool ObserveExternalModules { get; init; }
    public IReadOnlyList<string> DeniedProcessNames { get; init; } = [];
    public IReadOnlyList<string> DeniedModuleNames { get; init; } = [];

    /// <summary>
    /// Sets only the two file lists, and every other property keeps its default.
    /// </summary>
    public static GuardPolicy CreateDefault() => new()
    {
        RequiredIntegrityFiles = ["Main.exe", "main.premium"],
        OptionalIntegrityFiles = ["MHPClient.dll", "SupremeRender.dll", "Camera.dll"]
    };

    public void Validate()
    {
        if (ScanInterval < TimeSpan.FromSeconds(2) || ScanInterval > TimeSpan.FromMinutes(5))
        {
            throw new InvalidDataException("The guard scan interval is invalid.");
        }

        // The integrity pass may not run more often than the scan. With a 30 second scan, a 10
        // second integrity interval throws and a 30 second one passes.
        if (IntegrityInterval < ScanInterval || IntegrityInterval > TimeSpan.FromHours(1))
        {
            throw new InvalidDataException("The guard integrity interval is invalid.");
        }

        if (RequiredIntegrityFiles.Count > 32 || OptionalIntegrityFiles.Count > 64)
        {
            throw new InvalidDataException("The guard integrity file list is too large.");
        }

        if (DeniedProcessNames.Count > 256 || DeniedModuleNames.Count > 256)
        {
            throw new InvalidDataException("The guard denylist is too large.");
        }

        // One case-insensitive set covers both lists, so a required Main.exe and an optional
        // main.exe count as a duplicate and throw, as a blank name does.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in RequiredIntegrityFiles.Concat(OptionalIntegrityFiles))
        {
            if (string.IsNullOrWhiteSpace(name) || !names.Add(name))
            {
                throw new InvalidDataException("The guard integrity file list is invalid.");
            }
        }
    }
}

public sealed record GuardDetection(
    DateTimeOffset TimestampUtc,
    string Code,
    GuardSeverity Severity,
    string Subject,
    string? Sha256 = null);

public sealed record GuardFileSnapshot(string RelativePath, long Length, string Sha256);

public sealed record GuardIntegrityBaseline(IReadOnlyDictionary<string, GuardFileSnapshot> Files);
