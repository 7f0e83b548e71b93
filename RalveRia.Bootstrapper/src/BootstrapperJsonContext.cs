namespace RalveRia.Bootstrapper
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalveRia.Bootstrapper.LauncherUpdateManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalveRia.Launcher.Models.PatchManifestSignatureBundle))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalveRia.Bootstrapper.LauncherUpdateState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalveRia.Bootstrapper.InstalledLauncherIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalveRia.Bootstrapper.PendingLauncherUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalveRia.Bootstrapper.LastKnownGoodLauncher))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalveRia.Bootstrapper.BootstrapperSettings))]
    internal partial class BootstrapperJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
