/*
 * Immutable pairing of a language code with the name shown for it.
 */
namespace RalveRia.Launcher.Models;

public sealed record LauncherLanguageOption(string Code, string DisplayName);
