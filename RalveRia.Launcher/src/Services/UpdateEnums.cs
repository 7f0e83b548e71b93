/*
 * Enumerations for how an update run is started and how a bundled bootstrapper install ended.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RalveRia.Launcher.Models;

namespace RalveRia.Launcher.Services;

public enum UpdateRunMode
{
    Startup,
    FullCheck,
    Retry
}

public enum BundledBootstrapperInstallStatus
{
    NotBundled,
    AlreadyCurrent,
    Installed,
    Deferred,
    Rejected,
    Missing,
    Incompatible,
    Verified,
    ReplacedVerified
}
