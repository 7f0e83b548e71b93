/*
 * User preferences with English as the default language code.
 */
using System.Text.Json;

namespace RalveRia.Launcher.Models;

public sealed class LauncherPreferences
{
    public string LauncherLanguageCode { get; set; } = "en";

    public bool CloseAfterGameStarts { get; set; }

    public bool InitialSetupCompleted { get; set; }
}
