/*
 * Immutable progress snapshot in which byte counts and speed default to zero.
 */
namespace RalveRia.Launcher.Models;

public sealed record UpdateProgress(
    string Message,
    double Percentage,
    string? CurrentFile = null,
    long BytesCompleted = 0,
    long TotalBytes = 0,
    double BytesPerSecond = 0);
