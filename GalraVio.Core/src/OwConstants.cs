/*
 * Holds fixed product values built into the assembly, and derives the machine-wide and per-user
 * data folders from system special folders each time they are read. Version and VersionCode are
 * read once from assembly attributes when the type initializes, and AppVersionHeader combines
 * them. MatchUiLanguage maps a culture tag to an entry of UiLanguages, and UiLocale turns that
 * entry into a fuller locale tag.
 */
using System.Reflection;

namespace GalraVio.Core;

/// <summary>Шитые в сборку значения продукта.</summary>
public static class OwConstants
{
    public const string ProductName = "GalraVio VPN";

    /// <summary>Product-имя сборки, установленной для всех пользователей; UserBundleName — для установки только для текущего пользователя.</summary>
    public const string MachineBundleName = ProductName;
    /// <summary>
    /// Differs from MachineBundleName only by its appended suffix, which keeps the two install
    /// scopes apart by product name.
    /// </summary>
    public const string UserBundleName = ProductName + " (только для меня)";

    public const string ServiceName = "GalraVioVPN";
    public const string PipeName = "GalraVioVPN.Service.v1";
    public const string TunInterfaceName = "GalraVio";

    public const string ApiBaseUrl = "https://api.vpn-service.example/api/v1/";
    public const string CabinetUrl = "https://account.vpn-service.example/";
    public const string UpdateManifestUrl = "https://account.vpn-service.example/app/windows/updates.json";
    /// <summary>Адрес проверки связности.</summary>
    public const string ProbeUrl = "https://www.gstatic.com/generate_204";

    /// <summary>
    /// Both folders are named after ServiceName: ServiceDataDir sits under the all-users
    /// application data folder, and UserDataDir under the current user's local one.
    /// </summary>
    public static string ServiceDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName);

    public static string UserDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ServiceName);

    public static string ServiceLogDir => Path.Combine(ServiceDataDir, "logs");

    /// <summary>
    /// Prefers the informational version with any '+' suffix cut off, so 1.4.2+abc gives 1.4.2;
    /// otherwise it falls back to the three-part assembly version, then to 0.0.0.
    /// </summary>
    public static string Version { get; } = typeof(OwConstants).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion?.Split('+')[0]
        ?? typeof(OwConstants).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>
    /// Reads the AssemblyMetadata entry keyed OwVersionCode; a missing or non-integer value yields
    /// 0.
    /// </summary>
    public static int VersionCode { get; } =
        int.TryParse(typeof(OwConstants).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "OwVersionCode")?.Value, out var v) ? v : 0;

    /// <summary>Языки UI Windows.</summary>
    public static readonly string[] UiLanguages =
    [
        "ru", "en", "hi", "bn", "mr", "te", "ta", "gu", "ur", "kn", "or", "ml", "pa",
        "he", "yi", "ar", "fa", "ps", "tr", "az", "zh-Hans", "zh-Hant",
        "ja", "ko", "vi", "th", "id", "ms", "my", "km", "ne",
        "uk", "be", "kk", "uz", "tk", "tg", "ky",
        "am", "sw", "pt", "de", "fr", "cs", "it", "es", "nl",
    ];

    /// <summary>
    /// Keys ignore case; each maps a legacy primary code to a code listed in UiLanguages.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LanguageAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "iw", "he" },
            { "ji", "yi" },
            { "in", "id" },
        };

    /// <summary>
    /// Нормализует культуру пользователя в язык UI: точное совпадение со списком, затем варианты zh,
    /// затем основной язык тега с учётом устаревших кодов.
    /// </summary>
    public static string? MatchUiLanguage(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        // Underscores are accepted as separators, so zh_TW is matched as zh-TW.
        var normalized = tag.Replace('_', '-');
        // The comparison ignores case but returns the list's own spelling, so zh-hans yields
        // zh-Hans.
        var exact = UiLanguages.FirstOrDefault(language =>
            string.Equals(language, normalized, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        var culture = normalized.ToLowerInvariant();
        // Any tag starting with zh returns a Chinese entry: zh-Hant if the lowered tag contains
        // hant, tw, hk or mo anywhere, otherwise zh-Hans; for example zh-TW gives zh-Hant and
        // zh-CN gives zh-Hans.
        if (culture.StartsWith("zh", StringComparison.Ordinal))
            return culture.Contains("hant", StringComparison.Ordinal)
                || culture.Contains("tw", StringComparison.Ordinal)
                || culture.Contains("hk", StringComparison.Ordinal)
                || culture.Contains("mo", StringComparison.Ordinal)
                ? "zh-Hant"
                : "zh-Hans";

        // Only the primary subtag is kept, so en-US gives en and iw-IL gives he; a primary code
        // not in the list yields null.
        var language = culture.Split('-')[0];
        if (LanguageAliases.TryGetValue(language, out var canonical)) language = canonical;
        return UiLanguages.Contains(language, StringComparer.Ordinal) ? language : null;
    }

    /// <summary>BCP-47-локаль для языка UI.</summary>
    public static string UiLocale(string code) => code switch
    {
        "zh-Hans" => "zh-CN",
        "zh-Hant" => "zh-HK",
        "pt" => "pt-BR",
        "en" => "en-GB",
        _ => code
    };

    /// <summary>
    /// For example, Version 1.4.2 with VersionCode 57 gives 1.4.2(57).
    /// </summary>
    public static string AppVersionHeader => $"{Version}({VersionCode})";
}
