/*
 * One scan of the running system for a game session: processes whose names are on the policy's
 * denylist, modules loaded in the game whose file names are on the module denylist, and, when the
 * policy observes them, modules loaded from outside the client and system directories. Errors from
 * reading the game process pass to the caller, which turns them into a scan-unavailable finding.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using RalveRia.Launcher.Models;

namespace RalveRia.Launcher.Services;

public sealed class GuardProcessInspector(GuardPolicy policy)
{
    private readonly HashSet<string> _deniedProcessNames =
        new(policy.DeniedProcessNames.Select(StripExeExtension), StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _deniedModuleNames = new(policy.DeniedModuleNames, StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<GuardDetection> Inspect(Process game, string clientDirectory)
    {
        var detections = new List<GuardDetection>();
        if (_deniedProcessNames.Count > 0)
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    string name;
                    try
                    {
                        name = process.ProcessName;
                    }
                    catch (InvalidOperationException)
                    {
                        // The process ended while the list was read.
                        continue;
                    }

                    if (_deniedProcessNames.Contains(StripExeExtension(name)))
                    {
                        detections.Add(new GuardDetection(DateTimeOffset.UtcNow, "GRD-PROCESS-DENIED", GuardSeverity.High, name));
                    }
                }
            }
        }

        if (_deniedModuleNames.Count == 0 && !policy.ObserveExternalModules)
        {
            return detections;
        }

        var clientRoot = WithSeparator(clientDirectory);
        var systemRoot = string.IsNullOrEmpty(Environment.SystemDirectory) ? null : WithSeparator(Environment.SystemDirectory);
        foreach (ProcessModule module in game.Modules)
        {
            var fileName = module.FileName;
            if (_deniedModuleNames.Contains(Path.GetFileName(fileName)))
            {
                detections.Add(new GuardDetection(DateTimeOffset.UtcNow, "GRD-MODULE-DENIED", GuardSeverity.High,
                    Path.GetFileName(fileName), ComputeSha256(fileName)));
            }
            else if (policy.ObserveExternalModules
                && !fileName.StartsWith(clientRoot, StringComparison.OrdinalIgnoreCase)
                && (systemRoot is null || !fileName.StartsWith(systemRoot, StringComparison.OrdinalIgnoreCase)))
            {
                detections.Add(new GuardDetection(DateTimeOffset.UtcNow, "GRD-MODULE-EXTERNAL", GuardSeverity.Info, fileName));
            }
        }

        return detections;
    }

    private static string StripExeExtension(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    private static string WithSeparator(string directory) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
