/*
 * Holds a player's saved game preferences as mutable properties whose initializers set the values
 * of a fresh instance. Most display and feature switches start on, and the Disable flags and
 * ReduceMemoryUsage start off, so a new instance shows every effect.
 */
namespace RalveRia.Launcher.Models;

public sealed class GameSettings
{
    /// <summary>
    /// An index into a resolution choice list, not a width or height; it starts at 8.
    /// </summary>
    public int ResolutionIndex { get; set; } = 8;
    public bool IsWindowed { get; set; } = true;
    public string LanguageCode { get; set; } = "Eng";
    public bool MusicEnabled { get; set; } = true;
    public bool SoundEnabled { get; set; } = true;
    public int VolumeLevel { get; set; } = 10;
    public bool WideScreenEnabled { get; set; } = true;
    public bool FogEnabled { get; set; } = true;
    public bool AnisotropyEnabled { get; set; } = true;
    public bool LinearFilteringEnabled { get; set; } = true;
    public bool LightingEffectsEnabled { get; set; } = true;
    public bool SkyBoxEnabled { get; set; } = true;
    public bool DayNightEnabled { get; set; } = true;
    public bool PlayerHealthBarsEnabled { get; set; } = true;
    public bool MonsterHealthBarsEnabled { get; set; } = true;
    public bool DiscordPresenceEnabled { get; set; } = true;
    public bool MinimizeOptimizationEnabled { get; set; } = true;

    /// <summary>
    /// These are negative flags: false, the default, keeps the named effect shown.
    /// </summary>
    public bool DisableStaticEffects { get; set; }
    public bool DisableDynamicEffects { get; set; }
    public bool DisableSkillEffects { get; set; }
    public bool DisableGlowEffects { get; set; }
    public bool DisableWings { get; set; }
    public bool DisableCloak { get; set; }
    public bool DisableObjects { get; set; }
    public bool DisableBlur { get; set; }
    public bool DisableShadows { get; set; }
    public bool DisablePets { get; set; }
    public bool DisableLeaves { get; set; }
    public bool ReduceMemoryUsage { get; set; }
}
