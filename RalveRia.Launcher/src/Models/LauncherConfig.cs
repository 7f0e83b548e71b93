/*
 * Holds launcher branding, game paths, the server address, update-manifest and signing-key
 * settings and site links as settable properties, so a JSON document that lacks a member keeps
 * that member's initializer default.
 */
namespace RalveRia.Launcher.Models;

public sealed class LauncherConfig
{
    public string BrandName { get; set; } = "CONTOSO ONLINE";
    public string SeasonText { get; set; } = "SEASON 6";
    public string ClientPath { get; set; } = ".";
    public string GameExecutable { get; set; } = "Main.exe";
    public string LauncherMutexName { get; set; } = "";
    public string ServerHost { get; set; } = "127.0.0.1";
    public int ServerPort { get; set; } = 44405;
    /// <summary>
    /// Starts empty, as do the other URL and key strings below.
    /// </summary>
    public string ServerStatusFallbackHost { get; set; } = "";
    public string PatchManifestUrl { get; set; } = "";
    public bool GameUpdatesEnabled { get; set; } = true;
    public string PatchManifestPublicKey { get; set; } = "";
    public List<ManifestSigningKey> PatchManifestPublicKeys { get; set; } = [];
    /// <summary>
    /// In a verbatim string the backslash is a literal Windows path separator.
    /// </summary>
    public string BootstrapperExecutable { get; set; } = @"LauncherCore\Contoso Updater.exe";
    public string StatusApiUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string ShopUrl { get; set; } = "";
    public string RankingUrl { get; set; } = "";
    public string DiscordUrl { get; set; } = "";
    public string FacebookUrl { get; set; } = "";
    public int RequestTimeoutSeconds { get; set; } = 8;
    public List<string> ProtectedPaths { get; set; } = [];
}

public sealed class ManifestSigningKey
{
    public string KeyId { get; set; } = "";
    /// <summary>
    /// The public key as PEM text, named by KeyId.
    /// </summary>
    public string PublicKeyPem { get; set; } = "";
}
