using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace RalveRia.Launcher.Services;

/// <summary>Outcome of the non-executing bundled bootstrapper acceptance gate.</summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public sealed record BundledBootstrapperInstallResult(
    BundledBootstrapperInstallStatus Status,
    string Code,
    string? TrustedSha256 = null)
{
    /// <summary>True when a failure should remain visibly advisory for local use.</summary>
    public bool RequiresWarning =>
        Status is BundledBootstrapperInstallStatus.Missing or BundledBootstrapperInstallStatus.Incompatible;

    /// <summary>True only when the exact path has an authentic version and fixed non-executing hash.</summary>
    public bool AllowsTrustedHandOff =>
        Status is BundledBootstrapperInstallStatus.Verified or BundledBootstrapperInstallStatus.ReplacedVerified
        && TrustedSha256 is { Length: 64 };
}
