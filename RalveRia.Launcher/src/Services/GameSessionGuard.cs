/*
 * Runs one background monitoring loop for each game process, keyed by process id, and removes the
 * entry when that loop finishes. Each loop records a file baseline of the client directory. It
 * then scans the process at every pass and, on a slower schedule, checks the files against that
 * baseline. All findings pass through Emit, which logs each distinct finding once per session and,
 * in enforce mode, kills the game for High or higher severity. Both the launcher's token and
 * Dispose can cancel a session, because its token is linked to each of them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using RalveRia.Launcher.Models;

namespace RalveRia.Launcher.Services;

public sealed class GameSessionGuard : IDisposable
{
    private readonly GuardPolicy _policy;
    private readonly GuardLogService _log;
    private readonly GuardProcessInspector _inspector;
    private readonly GuardFileIntegrityService _integrity = new();
    /// <summary>
    /// Holds one entry per watched process id, from TryAdd in Monitor until the finally block in
    /// ObserveCompletionAsync removes it, so IsMonitoring reports live sessions only.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task> _sessions = new();
    /// <summary>
    /// Cancelled by Dispose and linked into every session token, so disposing the guard stops all
    /// loops at once.
    /// </summary>
    private readonly CancellationTokenSource _disposeTokenSource = new();
    private bool _disposed;

    public GameSessionGuard(GuardPolicy policy, GuardLogService log)
    {
        _policy = policy;
        _policy.Validate();
        _log = log;
        _inspector = new GuardProcessInspector(policy);
    }

    public bool IsMonitoring => !_sessions.IsEmpty;

    public void Monitor(Process process, string clientDirectory, CancellationToken applicationCancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Monitor takes ownership of the process: every path either disposes it here or hands it
        // to the session, whose using block disposes it.
        if (!_policy.Enabled || HasExited(process))
        {
            process.Dispose();
            return;
        }

        var sessionTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
            _disposeTokenSource.Token,
            applicationCancellationToken);

        // The session method runs synchronously up to its first await, so the session-start entry
        // is written before the id is registered.
        var sessionTask = MonitorSessionAsync(process, clientDirectory, sessionTokenSource.Token);
        if (!_sessions.TryAdd(process.Id, sessionTask))
        {
            sessionTokenSource.Dispose();
            process.Dispose();
            return;
        }

        // Not awaited; the observer waits for the session, logs unexpected failures and releases
        // the token source and dictionary entry.
        _ = ObserveCompletionAsync(process.Id, sessionTask, sessionTokenSource);
    }

    private async Task MonitorSessionAsync(Process process, string clientDirectory, CancellationToken cancellationToken)
    {
        using (process)
        {
            // Dedup keys live for this session only, so a finding that repeats on every scan is
            // logged, and acts on enforcement, only the first time.
            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            WriteSessionEvent("GRD-SESSION-START", GetSafeProcessName(process));

            // Stays null when capture fails, which turns off file verification for the rest of the
            // session while process scans continue.
            GuardIntegrityBaseline? baseline = null;
            try
            {
                baseline = await _integrity.CaptureAsync(clientDirectory, _policy, cancellationToken);
            }
            catch (FileNotFoundException exception)
            {
                // Critical severity, so in enforce mode a missing file ends the game before the
                // first scan.
                Emit(new GuardDetection(
                    DateTimeOffset.UtcNow,
                    "GRD-FILE-MISSING",
                    GuardSeverity.Critical,
                    exception.FileName ?? "required-file"), process, emitted);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Emit(new GuardDetection(
                    DateTimeOffset.UtcNow,
                    "GRD-INTEGRITY-UNAVAILABLE",
                    GuardSeverity.Low,
                    "integrity"), process, emitted);
            }

            // The first verification waits one full interval. For example, with IntegrityInterval
            // at 60s and ScanInterval at 5s, files are checked on roughly every twelfth pass.
            var nextIntegrityCheck = DateTimeOffset.UtcNow + _policy.IntegrityInterval;
            while (!cancellationToken.IsCancellationRequested && !HasExited(process))
            {
                foreach (var detection in InspectSafely(process, clientDirectory))
                {
                    Emit(detection, process, emitted);
                }

                if (baseline is not null && DateTimeOffset.UtcNow >= nextIntegrityCheck)
                {
                    var tampered = await _integrity.VerifyAsync(clientDirectory, baseline, cancellationToken);
                    foreach (var detection in tampered)
                    {
                        Emit(detection, process, emitted);
                    }

                    nextIntegrityCheck = DateTimeOffset.UtcNow + _policy.IntegrityInterval;
                }

                // Cancellation during the delay throws here, which skips the session-end entry;
                // ObserveCompletionAsync absorbs that exception.
                await Task.Delay(_policy.ScanInterval, cancellationToken);
            }

            WriteSessionEvent("GRD-SESSION-END", GetSafeProcessName(process));
        }
    }

    /// <summary>
    /// Turns expected errors from a process that is exiting or cannot be read into one Low finding,
    /// so a failed scan never ends the loop.
    /// </summary>
    private IReadOnlyList<GuardDetection> InspectSafely(Process process, string clientDirectory)
    {
        try
        {
            return _inspector.Inspect(process, clientDirectory);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or System.ComponentModel.Win32Exception
                or NotSupportedException
                or IOException
                or UnauthorizedAccessException)
        {
            return
            [
                new GuardDetection(
                    DateTimeOffset.UtcNow,
                    "GRD-SCAN-UNAVAILABLE",
                    GuardSeverity.Low,
                    "process-scan")
            ];
        }
    }

    private void Emit(GuardDetection detection, Process process, ISet<string> emitted)
    {
        // Timestamp and severity are left out of the key, so the same code, subject and hash seen
        // later count as duplicates; the set compares keys ignoring case.
        var key = $"{detection.Code}|{detection.Subject}|{detection.Sha256}";
        if (!emitted.Add(key))
        {
            return;
        }

        _log.TryWrite(detection);
        // Observe mode only logs, and Low findings never terminate the game.
        if (_policy.Mode == GuardMode.Enforce && detection.Severity >= GuardSeverity.High)
        {
            TryTerminate(process);
        }
    }

    private void WriteSessionEvent(string code, string subject)
    {
        _log.TryWrite(new GuardDetection(DateTimeOffset.UtcNow, code, GuardSeverity.Info, subject));
    }

    private async Task ObserveCompletionAsync(
        int processId,
        Task sessionTask,
        CancellationTokenSource sessionTokenSource)
    {
        try
        {
            await sessionTask;
        }
        catch (OperationCanceledException)
        {
            // Expected during launcher/game shutdown.
        }
        catch (Exception)
        {
            _log.TryWrite(new GuardDetection(
                DateTimeOffset.UtcNow,
                "GRD-SESSION-ERROR",
                GuardSeverity.Low,
                "monitor"));
        }
        finally
        {
            // Runs only after the session task has finished, so the session no longer reads the
            // token when it is disposed; removing the entry lets the same id be monitored again.
            sessionTokenSource.Dispose();
            _sessions.TryRemove(processId, out _);
        }
    }

    private static bool HasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // A process that cannot be queried counts as exited, which ends the loop.
            return true;
        }
    }

    private static string GetSafeProcessName(Process process)
    {
        try
        {
            return process.ProcessName;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return "game";
        }
    }

    private static void TryTerminate(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Kills the whole process tree so children started by the game end too.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // The process may exit concurrently at the moment of enforcement.
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Sessions are not awaited here, so their end entries and cleanup can run after Dispose
        // returns.
        _disposeTokenSource.Cancel();
        _disposeTokenSource.Dispose();
    }
}
