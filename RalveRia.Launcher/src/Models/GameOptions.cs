/*
 * Each record pairs a stored setting value with the text shown for it in one choice list.
 */
namespace RalveRia.Launcher.Models;

public sealed record GameResolutionOption(int RegistryValue, string DisplayName);
public sealed record GameScreenModeOption(bool IsWindowed, string DisplayName);
public sealed record GameLanguageOption(string Code, string DisplayName);
public sealed record GameVolumeOption(int Level, string DisplayName);
