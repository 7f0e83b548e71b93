/*
 * Persisted record of a patch transaction: its release, staging and backup folders, a phase and
 * one entry per touched file path. Each operation stores the file's earlier hash and size beside
 * the expected ones, plus whether the target existed and whether a replacement is installed.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalveRia.Launcher.Models;

public enum PatchUpdateTransactionPhase
{
    Applying,
    Committed
}

public sealed class PatchUpdateTransaction
{
    /// <summary>
    /// New instances start at schema version 2, and a deserialized value replaces it when one is
    /// present.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public string TransactionId { get; set; } = string.Empty;

    public string ReleaseId { get; set; } = string.Empty;

    public string StagingDirectory { get; set; } = string.Empty;

    public string BackupDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to Applying, the first member, until it is set.
    /// </summary>
    public PatchUpdateTransactionPhase Phase { get; set; }

    public List<PatchUpdateOperation> Operations { get; set; } = new();
}

public sealed class PatchUpdateOperation
{
    public string Path { get; set; } = string.Empty;

    public bool TargetExisted { get; set; }

    public bool InstallsReplacement { get; set; }

    public string PreviousSha256 { get; set; } = string.Empty;

    public long PreviousSize { get; set; }

    public string ExpectedSha256 { get; set; } = string.Empty;

    public long ExpectedSize { get; set; }
}
