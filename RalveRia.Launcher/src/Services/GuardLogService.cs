/*
 * Appends guard findings to a plain text log, one line per detection: the UTC time, the code, the
 * severity, the subject and, when there is one, the SHA-256. Writing never throws: an I/O or access
 * failure returns false, so a log that cannot be written never stops the guard.
 */
using System.Globalization;
using RalveRia.Launcher.Models;

namespace RalveRia.Launcher.Services;

public sealed class GuardLogService(string logPath)
{
    /// <summary>
    /// Serializes writers, since every monitored session writes to the same file.
    /// </summary>
    private readonly object _gate = new();

    public bool TryWrite(GuardDetection detection)
    {
        var line = string.Join('\t',
            detection.TimestampUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            detection.Code,
            detection.Severity,
            detection.Subject);
        if (!string.IsNullOrEmpty(detection.Sha256))
        {
            line += "\t" + detection.Sha256;
        }

        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
                File.AppendAllText(logPath, line + Environment.NewLine);
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
