/*
 * Severity levels declared in ascending order, with values 0 through 3.
 */
namespace RalveRia.Launcher.Models;

public enum GuardSeverity
{
    Info,
    Low,
    High,
    Critical
}
