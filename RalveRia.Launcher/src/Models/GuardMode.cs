/*
 * Protection mode: either logging only or enforcing.
 */
namespace RalveRia.Launcher.Models;

public enum GuardMode
{
    LogOnly,
    Enforce
}
