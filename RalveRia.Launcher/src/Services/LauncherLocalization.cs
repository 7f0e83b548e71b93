/*
 * Maps text keys to English or Polish interface strings, and turns a few fixed progress texts into
 * keyed lookups. Every language code first passes through NormalizeLanguageCode, which reduces any
 * input to "en" or "pl". Get then picks the table for that code, falling back to English and then
 * to the key itself. LocalizeProgressMessage recognizes a handful of known progress messages, with
 * or without Polish diacritics, and routes them through Get; any other message is returned
 * unchanged. Both tables are built once by static initializers and are exposed only as read-only
 * dictionaries that no code here modifies.
 */
using RalveRia.Launcher.Models;

namespace RalveRia.Launcher.Services;

/// <summary>
/// Keeps launcher-owned text translatable.
/// </summary>
public static class LauncherLocalization
{
    /// <summary>
    /// The codes listed here, "en" and "pl", are the only two values NormalizeLanguageCode can
    /// return, so a picker built from this list always matches what Get resolves. A language added
    /// only to this list would still show English, because NormalizeLanguageCode recognizes "pl"
    /// alone and turns every other code into "en".
    /// </summary>
    public static IReadOnlyList<LauncherLanguageOption> SupportedLanguages { get; } =
    [
        new("en", "English"),
        new("pl", "Polski")
    ];

    /// <summary>
    /// English is the reference table: Get falls back to it when the Polish table lacks a key, and
    /// returns the key itself only when English lacks it too. Keys match ordinally, so "play" does
    /// not find "Play". RemainingHours and RemainingMinutes are composite format strings with a
    /// TimeSpan custom format in slot 0, and their colons are escaped so they print literally. A
    /// span of 1 hour 5 minutes 9 seconds renders as "  •  Around 1:05:09 remaining", and 4 minutes
    /// 7 seconds as "4:07". LastKnownGoodSuffix begins with a space so it can be appended directly
    /// to another message.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> English =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["NavWebsite"] = "WEBSITE",
            ["NavShop"] = "SHOP",
            ["NavRanking"] = "RANKING",
            ["NavCheckFiles"] = "CHECK FILES",
            ["TooltipDiscord"] = "Open the ZenreBex Discord community",
            ["TooltipFacebook"] = "Open the ZenreBex Facebook page",
            ["TooltipLauncherLanguage"] = "Launcher language",
            ["TooltipCheckFiles"] = "Check and repair game files",
            ["TooltipSettings"] = "Game and launcher settings",
            ["TooltipMinimize"] = "Minimize",
            ["TooltipClose"] = "Close",
            ["NewsHeader"] = "LATEST CHANGES",
            ["DefaultNewsTitle"] = "ZENREBEX S6",
            ["DefaultNewsSummary"] = "Welcome to ZenreBex. Check the latest news and begin your journey.",
            ["ServerStatusHeader"] = "SERVER STATUS",
            ["StatusChecking"] = "Checking",
            ["PlayersLabel"] = "Players",
            ["PingLabel"] = "Ping",
            ["Play"] = "PLAY",
            ["ClientMissing"] = "CLIENT MISSING",
            ["UpdateRequired"] = "UPDATE REQUIRED",
            ["Updating"] = "UPDATING",
            ["Repairing"] = "REPAIR",
            ["Checking"] = "CHECKING",
            ["ClientVersion"] = "ZENREBEX S6  •  Official client",
            ["PreparingLauncher"] = "Preparing launcher",
            ["Retry"] = "TRY AGAIN",
            ["SettingsTitle"] = "SETTINGS",
            ["SettingsSubtitle"] = "Adjust the client for your computer.",
            ["TooltipCloseSettings"] = "Close settings",
            ["DisplaySection"] = "DISPLAY",
            ["DisplayNote"] = "The most important display options are always visible.",
            ["Resolution"] = "RESOLUTION",
            ["ScreenMode"] = "DISPLAY MODE",
            ["WideScreen"] = "Wide screen mode",
            ["WideScreenNote"] = "Recommended for 16:9 and 16:10 displays.",
            ["ImageQualitySection"] = "IMAGE QUALITY",
            ["Fog"] = "Fog",
            ["Anisotropy"] = "Anisotropic filtering",
            ["LinearFiltering"] = "Linear filtering",
            ["LightingEffects"] = "Lighting effects",
            ["SkyBox"] = "Map sky",
            ["DayNight"] = "Day and night cycle",
            ["SoundLanguageSection"] = "SOUND AND LANGUAGE",
            ["Music"] = "Music",
            ["Sound"] = "Game sounds",
            ["Volume"] = "VOLUME",
            ["GameLanguage"] = "GAME LANGUAGE",
            ["LauncherLanguage"] = "LAUNCHER LANGUAGE",
            ["InterfaceSection"] = "INTERFACE",
            ["PlayerHealthBars"] = "Player health bars",
            ["MonsterHealthBars"] = "Monster health bars",
            ["DiscordPresence"] = "Discord status",
            ["LauncherSection"] = "LAUNCHER AND FILES",
            ["CloseAfterStart"] = "Close launcher after the game starts",
            ["RepairFiles"] = "CHECK FILES",
            ["CopyDiagnostics"] = "DIAGNOSTICS",
            ["PerformanceSection"] = "PERFORMANCE MODE",
            ["PerformanceNote"] = "The options below disable selected effects only on this computer. Use them on weaker hardware.",
            ["DisableStaticEffects"] = "Disable static effects",
            ["DisableDynamicEffects"] = "Disable dynamic effects",
            ["DisableSkillEffects"] = "Disable skill effects",
            ["DisableGlowEffects"] = "Disable glow",
            ["DisableWings"] = "Hide wings",
            ["DisableCloak"] = "Hide capes",
            ["DisableObjects"] = "Hide map decorations",
            ["DisableBlur"] = "Disable blur",
            ["DisableShadows"] = "Disable shadows",
            ["DisablePets"] = "Hide pets",
            ["DisableLeaves"] = "Hide leaves",
            ["ReduceMemory"] = "Reduce memory usage",
            ["MinimizeOptimization"] = "Save resources when minimized",
            ["SettingsFooter"] = "Changes apply the next time the game starts. Account settings and saved passwords are not modified.",
            ["Cancel"] = "CANCEL",
            ["SaveSettings"] = "SAVE CHANGES",
            ["ReadyGuardNoChanges"] = "Launcher ready. Your client files remain unchanged.",
            ["FilesCurrent"] = "Game files are up to date",
            ["UpdateFinishedReady"] = "Update completed. Ready to play.",
            ["UpdateConfigMissing"] = "Secure update server is not configured.",
            ["UpdateNetworkUnavailable"] = "Cannot connect to the update server. Game files were not changed.",
            ["UpdateManifestExpired"] = "Update service maintenance is overdue. Game files were not changed.",
            ["UpdateSecurityFailed"] = "Update failed the security check. Game files were not changed.",
            ["UpdateTimeout"] = "The update server did not respond in time. Try again.",
            ["UpdateWriteFailed"] = "Cannot write the update. Check free disk space and access to the game folder.",
            ["UpdateAccessDenied"] = "No access to the game folder. Run the installer again.",
            ["UpdateGenericFailed"] = "Could not update the game. Local files were not changed.",
            ["LastKnownGoodSuffix"] = " You can start the last verified version.",
            ["StartupPrepareFailed"] = "Could not prepare the launcher",
            ["StartupInstallHint"] = "Start the launcher from the main client folder or reinstall the game.",
            ["Unavailable"] = "UNAVAILABLE",
            ["GameStarted"] = "Game has been started",
            ["GameLaunchFailed"] = "Could not start the game. Make sure the launcher is in the main client folder and try again.",
            ["ClientSettingsUnavailable"] = "Client settings are not available yet.",
            ["GameSettingsUnavailable"] = "Could not read game settings. Check access to the client folder and try again.",
            ["CloseGameBeforeSave"] = "Close the running game before saving settings.",
            ["CloseGameBeforeUpdate"] = "Close the running game before checking or updating its files.",
            ["GameSettingsSaved"] = "Game settings have been saved",
            ["GameSettingsSaveFailed"] = "Could not save settings. Check access to the client folder and try again.",
            ["DiagnosticsCopied"] = "Diagnostics copied to clipboard",
            ["DiagnosticsCopyFailed"] = "Could not copy diagnostics",
            ["LinkUnavailable"] = "This link is temporarily unavailable",
            ["CheckFilesDialog"] = "Could not check game files. Try again in a moment.",
            ["CodeLabel"] = "Code",
            ["RemainingHours"] = "  •  Around {0:h\\:mm\\:ss} remaining",
            ["RemainingMinutes"] = "  •  Around {0:m\\:ss} remaining",
            ["ProgressVerifying"] = "Checking game files",
            ["ProgressInstalling"] = "Installing update",
            ["ProgressCleaning"] = "Cleaning game files",
            ["ProgressDownloading"] = "Downloading update",
            ["Windowed"] = "Windowed",
            ["Fullscreen"] = "Full screen",
            ["Muted"] = "muted",
            ["Maximum"] = "maximum"
        };

    /// <summary>
    /// Holds the same keys as the English table, so every lookup in Polish finds its own text; a
    /// key missing here would show the English text rather than the raw key. The same ordinal
    /// comparison and the same TimeSpan placeholders apply, so a caller formats RemainingHours the
    /// same way in either language: 42 minutes 10 seconds comes out as "  •  Pozostało ok.
    /// 0:42:10". The four progress texts here are exactly the spellings LocalizeProgressMessage
    /// accepts, so a Polish progress message passed back in maps to the same key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Polish =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["NavWebsite"] = "STRONA",
            ["NavShop"] = "SKLEP",
            ["NavRanking"] = "RANKING",
            ["NavCheckFiles"] = "SPRAWDŹ PLIKI",
            ["TooltipDiscord"] = "Otwórz społeczność ZenreBex na Discordzie",
            ["TooltipFacebook"] = "Otwórz stronę ZenreBex na Facebooku",
            ["TooltipLauncherLanguage"] = "Język launchera",
            ["TooltipCheckFiles"] = "Sprawdź i napraw pliki gry",
            ["TooltipSettings"] = "Ustawienia gry i launchera",
            ["TooltipMinimize"] = "Minimalizuj",
            ["TooltipClose"] = "Zamknij",
            ["NewsHeader"] = "OSTATNIE ZMIANY",
            ["DefaultNewsTitle"] = "ZENREBEX S6",
            ["DefaultNewsSummary"] = "Witaj w świecie ZenreBex. Sprawdź aktualności i rozpocznij swoją przygodę.",
            ["ServerStatusHeader"] = "STATUS SERWERA",
            ["StatusChecking"] = "Sprawdzanie",
            ["PlayersLabel"] = "Gracze",
            ["PingLabel"] = "Ping",
            ["Play"] = "GRAJ",
            ["ClientMissing"] = "BRAK KLIENTA",
            ["UpdateRequired"] = "WYMAGANA AKTUALIZACJA",
            ["Updating"] = "AKTUALIZACJA",
            ["Repairing"] = "NAPRAWA",
            ["Checking"] = "SPRAWDZANIE",
            ["ClientVersion"] = "ZENREBEX S6  •  Oficjalny klient",
            ["PreparingLauncher"] = "Przygotowywanie launchera",
            ["Retry"] = "SPRÓBUJ PONOWNIE",
            ["SettingsTitle"] = "USTAWIENIA",
            ["SettingsSubtitle"] = "Dopasuj klienta do swojego komputera.",
            ["TooltipCloseSettings"] = "Zamknij ustawienia",
            ["DisplaySection"] = "WYŚWIETLANIE",
            ["DisplayNote"] = "Najważniejsze opcje obrazu są zawsze widoczne.",
            ["Resolution"] = "ROZDZIELCZOŚĆ",
            ["ScreenMode"] = "TRYB EKRANU",
            ["WideScreen"] = "Tryb panoramiczny",
            ["WideScreenNote"] = "Zalecany dla ekranów 16:9 i 16:10.",
            ["ImageQualitySection"] = "JAKOŚĆ OBRAZU",
            ["Fog"] = "Mgła",
            ["Anisotropy"] = "Filtrowanie anizotropowe",
            ["LinearFiltering"] = "Filtrowanie liniowe",
            ["LightingEffects"] = "Efekty świetlne",
            ["SkyBox"] = "Niebo map",
            ["DayNight"] = "Cykl dnia i nocy",
            ["SoundLanguageSection"] = "DŹWIĘK I JĘZYK",
            ["Music"] = "Muzyka",
            ["Sound"] = "Dźwięki gry",
            ["Volume"] = "GŁOŚNOŚĆ",
            ["GameLanguage"] = "JĘZYK KLIENTA",
            ["LauncherLanguage"] = "JĘZYK LAUNCHERA",
            ["InterfaceSection"] = "INTERFEJS",
            ["PlayerHealthBars"] = "Paski życia graczy",
            ["MonsterHealthBars"] = "Paski życia potworów",
            ["DiscordPresence"] = "Status na Discordzie",
            ["LauncherSection"] = "LAUNCHER I PLIKI",
            ["CloseAfterStart"] = "Zamknij launcher po uruchomieniu gry",
            ["RepairFiles"] = "SPRAWDŹ PLIKI",
            ["CopyDiagnostics"] = "DIAGNOSTYKA",
            ["PerformanceSection"] = "TRYB WYDAJNOŚCI",
            ["PerformanceNote"] = "Opcje poniżej wyłączają wybrane efekty tylko na tym komputerze. Używaj ich na słabszym sprzęcie.",
            ["DisableStaticEffects"] = "Wyłącz efekty statyczne",
            ["DisableDynamicEffects"] = "Wyłącz efekty dynamiczne",
            ["DisableSkillEffects"] = "Wyłącz efekty umiejętności",
            ["DisableGlowEffects"] = "Wyłącz poświatę",
            ["DisableWings"] = "Ukryj skrzydła",
            ["DisableCloak"] = "Ukryj peleryny",
            ["DisableObjects"] = "Ukryj dekoracje map",
            ["DisableBlur"] = "Wyłącz rozmycie",
            ["DisableShadows"] = "Wyłącz cienie",
            ["DisablePets"] = "Ukryj zwierzaki",
            ["DisableLeaves"] = "Ukryj liście",
            ["ReduceMemory"] = "Ogranicz zużycie pamięci",
            ["MinimizeOptimization"] = "Oszczędzaj po zminimalizowaniu",
            ["SettingsFooter"] = "Zmiany zaczną działać przy następnym uruchomieniu gry. Ustawienia konta i zapisane hasło nie są modyfikowane.",
            ["Cancel"] = "ANULUJ",
            ["SaveSettings"] = "ZAPISZ ZMIANY",
            ["ReadyGuardNoChanges"] = "Launcher gotowy. Pliki klienta pozostają bez zmian.",
            ["FilesCurrent"] = "Pliki gry są aktualne",
            ["UpdateFinishedReady"] = "Aktualizacja zakończona. Gotowe do gry.",
            ["UpdateConfigMissing"] = "Nie skonfigurowano bezpiecznego serwera aktualizacji.",
            ["UpdateNetworkUnavailable"] = "Nie można połączyć z serwerem aktualizacji. Pliki gry nie zostały zmienione.",
            ["UpdateManifestExpired"] = "Obsługa serwera aktualizacji wymaga odnowienia. Pliki gry nie zostały zmienione.",
            ["UpdateSecurityFailed"] = "Aktualizacja nie przeszła kontroli bezpieczeństwa. Pliki gry nie zostały zmienione.",
            ["UpdateTimeout"] = "Serwer aktualizacji nie odpowiedział na czas. Spróbuj ponownie.",
            ["UpdateWriteFailed"] = "Nie można zapisać aktualizacji. Sprawdź wolne miejsce i dostęp do folderu gry.",
            ["UpdateAccessDenied"] = "Brak dostępu do folderu gry. Uruchom instalator ponownie.",
            ["UpdateGenericFailed"] = "Nie udało się zaktualizować gry. Pliki lokalne nie zostały zmienione.",
            ["LastKnownGoodSuffix"] = " Możesz uruchomić ostatnią sprawdzoną wersję.",
            ["StartupPrepareFailed"] = "Nie udało się przygotować launchera",
            ["StartupInstallHint"] = "Uruchom launcher z głównego folderu klienta lub zainstaluj grę ponownie.",
            ["Unavailable"] = "NIEDOSTĘPNE",
            ["GameStarted"] = "Gra została uruchomiona",
            ["GameLaunchFailed"] = "Nie udało się uruchomić gry. Sprawdź, czy launcher znajduje się w głównym folderze klienta, i spróbuj ponownie.",
            ["ClientSettingsUnavailable"] = "Ustawienia klienta nie są jeszcze dostępne.",
            ["GameSettingsUnavailable"] = "Nie udało się odczytać ustawień gry. Sprawdź dostęp do folderu klienta i spróbuj ponownie.",
            ["CloseGameBeforeSave"] = "Zamknij uruchomioną grę przed zapisaniem ustawień.",
            ["CloseGameBeforeUpdate"] = "Zamknij uruchomioną grę przed sprawdzaniem lub aktualizacją plików.",
            ["GameSettingsSaved"] = "Ustawienia gry zostały zapisane",
            ["GameSettingsSaveFailed"] = "Nie udało się zapisać ustawień. Sprawdź dostęp do folderu klienta i spróbuj ponownie.",
            ["DiagnosticsCopied"] = "Diagnostyka została skopiowana do schowka",
            ["DiagnosticsCopyFailed"] = "Nie udało się skopiować diagnostyki",
            ["LinkUnavailable"] = "Ten odnośnik jest chwilowo niedostępny",
            ["CheckFilesDialog"] = "Nie udało się sprawdzić plików gry. Spróbuj ponownie za chwilę.",
            ["CodeLabel"] = "Kod",
            ["RemainingHours"] = "  •  Pozostało ok. {0:h\\:mm\\:ss}",
            ["RemainingMinutes"] = "  •  Pozostało ok. {0:m\\:ss}",
            ["ProgressVerifying"] = "Sprawdzanie plików gry",
            ["ProgressInstalling"] = "Instalowanie aktualizacji",
            ["ProgressCleaning"] = "Porządkowanie plików gry",
            ["ProgressDownloading"] = "Pobieranie aktualizacji",
            ["Windowed"] = "W oknie",
            ["Fullscreen"] = "Pełny ekran",
            ["Muted"] = "wyciszenie",
            ["Maximum"] = "maksimum"
        };

    /// <summary>
    /// Only "pl" in any letter case gives "pl"; null, empty, "pl " with a trailing space, "pl-PL"
    /// or any other code gives "en". Get and LocalizeProgressMessage both go through this, so an
    /// unknown or unset language setting never throws and always shows English.
    /// </summary>
    public static string NormalizeLanguageCode(string? code) =>
        string.Equals(code, "pl", StringComparison.OrdinalIgnoreCase) ? "pl" : "en";

    /// <summary>
    /// Lookup runs in steps: the table for the normalized code is tried first, then the English
    /// table, and if neither has the key the key string itself is returned, so a missing entry
    /// shows its raw name instead of failing. For example, Get("PL", "Play") gives "GRAJ",
    /// Get("de", "Play") gives "PLAY", and Get("pl", "Unknown") returns "Unknown". For an English
    /// code the fallback simply repeats the same English lookup. A null key throws from the
    /// dictionary.
    /// </summary>
    public static string Get(string? code, string key) =>
        (NormalizeLanguageCode(code) == "pl" ? Polish : English).TryGetValue(key, out string? value)
            ? value
            : English.TryGetValue(key, out string? fallback) ? fallback : key;

    /// <summary>
    /// The trimmed input is compared exactly and case-sensitively against fixed Polish texts, with
    /// both plain and diacritic spellings where these differ, plus the English "Downloading
    /// update". A match is replaced by the text for code, so "  Pobieranie aktualizacji " with code
    /// "en" becomes "Downloading update". Any other text, including the English texts for
    /// verifying, installing and cleaning, falls to the default arm and is returned as received,
    /// untrimmed. A null message throws at Trim.
    /// </summary>
    public static string LocalizeProgressMessage(string? code, string message) =>
        message.Trim() switch
        {
            "Sprawdzanie plikow gry" or "Sprawdzanie plików gry" =>
                Get(code, "ProgressVerifying"),
            "Instalowanie aktualizacji" => Get(code, "ProgressInstalling"),
            "Porzadkowanie plikow gry" or "Porządkowanie plików gry" =>
                Get(code, "ProgressCleaning"),
            "Pobieranie aktualizacji" or "Downloading update" =>
                Get(code, "ProgressDownloading"),
            _ => message
        };
}
