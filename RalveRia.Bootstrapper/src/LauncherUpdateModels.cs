using System.Text.Json.Serialization;

namespace RalveRia.Bootstrapper;

/// <summary>
/// A signed launcher release: its version, validity window and the one launcher file it publishes.
/// </summary>
public sealed class LauncherUpdateManifest
{
    public int SchemaVersion { get; set; }

    public string ReleaseId { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string MinimumBootstrapperVersion { get; set; } = string.Empty;

    public DateTimeOffset PublishedAtUtc { get; set; }

    public DateTimeOffset ExpiresAtUtc { get; set; }

    public LauncherUpdateFile File { get; set; } = new();

    /// <summary>
    /// Set by ManifestVerifier from the exact signed bytes; never read from or written to JSON.
    /// </summary>
    [JsonIgnore]
    public string SignedManifestSha256 { get; set; } = string.Empty;
}

public sealed class LauncherUpdateFile
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// The anti-rollback high-water mark of accepted manifests, beside the finalized installed launcher.
/// </summary>
public sealed class LauncherUpdateState
{
    public string HighestVersion { get; set; } = string.Empty;
    public DateTimeOffset HighestPublishedAtUtc { get; set; }
    public string ReleaseId { get; set; } = string.Empty;
    public string HighestManifestSha256 { get; set; } = string.Empty;
    public long HighestFileSize { get; set; }
    public string HighestFileSha256 { get; set; } = string.Empty;
    public InstalledLauncherIdentity? Installed { get; set; }
}

public sealed class InstalledLauncherIdentity
{
    public string Version { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class LastKnownGoodLauncher
{
    public string Version { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// An installed launcher candidate awaiting its health proof, with the verified backup to roll back to.
/// </summary>
public sealed class PendingLauncherUpdate
{
    public string TargetPath { get; set; } = string.Empty;
    public string BackupPath { get; set; } = string.Empty;
    public long PreviousSize { get; set; }
    public string PreviousSha256 { get; set; } = string.Empty;
    public string PreviousVersion { get; set; } = string.Empty;
    public long ExpectedSize { get; set; }
    public string ExpectedSha256 { get; set; } = string.Empty;
    public string ExpectedVersion { get; set; } = string.Empty;
    public string HealthToken { get; set; } = string.Empty;
}
