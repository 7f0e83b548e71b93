/*
 * Data shapes for update checks. A signed manifest lists files with hashes and sizes, paths to
 * remove, news and an expiry. Separate signature bundles hold key id, algorithm and value entries.
 * Check results carry the files and removals still needed. A release-state record keeps the
 * highest-seen and installed release details side by side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalveRia.Launcher.Models;

public sealed record UpdateCheckResult(
    UpdateManifest Manifest,
    IReadOnlyList<ManifestFile> RequiredFiles,
    IReadOnlyList<string>? RequiredRemovals = null)
{
    /// <summary>
    /// A null RequiredRemovals becomes an empty array, so callers can count and enumerate it
    /// without null checks.
    /// </summary>
    public IReadOnlyList<string> Removals => RequiredRemovals ?? Array.Empty<string>();
    /// <summary>
    /// True when either list is non-empty. For example, zero required files and one removal still
    /// count as a change.
    /// </summary>
    public bool HasChanges => RequiredFiles.Count > 0 || Removals.Count > 0;
}

public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }

    public string ReleaseId { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "1.0.0" when the JSON omits a version.
    /// </summary>
    public string Version { get; set; } = "1.0.0";

    public string MinLauncherVersion { get; set; } = string.Empty;

    public DateTimeOffset PublishedAtUtc { get; set; }

    public DateTimeOffset ExpiresAtUtc { get; set; }

    public string BaseUrl { get; set; } = string.Empty;

    public List<ManifestFile> Files { get; set; } = new();

    public List<string> Remove { get; set; } = new();

    public List<LauncherNews> News { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps this hash out of serialization in both directions. After deserializing it
    /// stays empty until code assigns it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SignedManifestSha256 { get; set; } = string.Empty;
}

public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Nullable, unlike Path, so a file entry may carry no address of its own.
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// Also ignored by JSON, so this path is never read from or written to a manifest.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string LocalPath { get; set; } = string.Empty;
}

public sealed class LauncherNews
{
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a news item may omit its publish time.
    /// </summary>
    public DateTimeOffset? PublishedAtUtc { get; set; }
}

public sealed class PatchManifestSignatureBundle
{
    public int SchemaVersion { get; set; }

    public List<PatchManifestSignature> Signatures { get; set; } = new();
}

public sealed class PatchManifestSignature
{
    public string KeyId { get; set; } = string.Empty;
    public string Algorithm { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// Holds two parallel sets of fields. The Highest set and the Installed set each carry a version,
/// release id, publish time and manifest hash. The Installed set also keeps the hash and size of
/// two main files, alongside a repair flag.
/// </summary>
public sealed class PatchReleaseState
{
    public int SchemaVersion { get; set; }
    public string ScopeId { get; set; } = string.Empty;
    public string ClientDirectoryId { get; set; } = string.Empty;
    public string ManifestChannelId { get; set; } = string.Empty;
    public string HighestVersion { get; set; } = string.Empty;
    public string ReleaseId { get; set; } = string.Empty;
    public DateTimeOffset HighestPublishedAtUtc { get; set; }
    public string HighestManifestSha256 { get; set; } = string.Empty;
    public string InstalledVersion { get; set; } = string.Empty;
    public string InstalledReleaseId { get; set; } = string.Empty;
    public DateTimeOffset InstalledPublishedAtUtc { get; set; }
    public string InstalledManifestSha256 { get; set; } = string.Empty;
    public string InstalledMainExecutableSha256 { get; set; } = string.Empty;
    public string InstalledMainPremiumSha256 { get; set; } = string.Empty;
    public long InstalledMainExecutableSize { get; set; }
    public long InstalledMainPremiumSize { get; set; }
    public bool RequiresRepair { get; set; }
}
