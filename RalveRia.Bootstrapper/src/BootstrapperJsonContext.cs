using System.Text.Json.Serialization;
using RalveRia.Launcher.Models;

namespace RalveRia.Bootstrapper
{
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
    [JsonSerializable(typeof(LauncherUpdateManifest))]
    [JsonSerializable(typeof(PatchManifestSignatureBundle))]
    [JsonSerializable(typeof(LauncherUpdateState))]
    [JsonSerializable(typeof(InstalledLauncherIdentity))]
    [JsonSerializable(typeof(PendingLauncherUpdate))]
    [JsonSerializable(typeof(LastKnownGoodLauncher))]
    [JsonSerializable(typeof(BootstrapperSettings))]
    internal partial class BootstrapperJsonContext : JsonSerializerContext
    {
    }
}
