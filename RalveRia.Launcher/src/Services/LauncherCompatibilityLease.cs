/*
 * Holds a named system mutex for the launcher's lifetime so a second copy cannot start. Acquire
 * creates the mutex with initial ownership and throws LauncherAlreadyRunningException when the
 * name already existed; Dispose releases ownership once, then closes the handle.
 */
using System.IO;
using System.Threading;

namespace RalveRia.Launcher.Services;

/// <summary>
/// Engine-compatible single-instance lease.
/// </summary>
public sealed class LauncherCompatibilityLease : IDisposable
{
    private readonly Mutex _mutex;
    private bool _ownsMutex;

    private LauncherCompatibilityLease(Mutex mutex, bool ownsMutex)
    {
        _mutex = mutex;
        _ownsMutex = ownsMutex;
    }

    public static LauncherCompatibilityLease Acquire(string mutexName)
    {
        if (string.IsNullOrWhiteSpace(mutexName))
        {
            throw new InvalidDataException("The launcher compatibility name is not configured.");
        }

        var mutex = new Mutex(true, mutexName, out bool createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            throw new LauncherAlreadyRunningException();
        }

        return new LauncherCompatibilityLease(mutex, ownsMutex: true);
    }

    /// <summary>
    /// The flag is cleared after release, so a second Dispose skips ReleaseMutex, which throws when
    /// the calling thread no longer owns the mutex.
    /// </summary>
    public void Dispose()
    {
        if (_ownsMutex)
        {
            _mutex.ReleaseMutex();
            _ownsMutex = false;
        }

        _mutex.Dispose();
    }
}

public sealed class LauncherAlreadyRunningException : InvalidOperationException
{
    public LauncherAlreadyRunningException()
        : base("RalveRia Launcher is already running.")
    {
    }
}
