/*
 * Keeps user settings in memory as one immutable record. The record is loaded once from a JSON
 * file, or built from Windows language defaults when the file is missing or unreadable. Every
 * change goes through Update, which sanitizes the new record, saves it through a temporary file
 * and raises Changed afterwards. ApplyPatch merges a JSON object from the UI into the current
 * settings along that same path. A separate cache holds one subscription profile in an encrypted
 * file: it answers reads only for matching accounts, refuses unusable or older writes, and deletes
 * older cache files until that succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalraVio.App.Models;
using GalraVio.Core;

namespace GalraVio.App.Services;

/// <summary>
/// Persistent client settings, stored as camelCase JSON.
/// </summary>
public sealed record AppSettings
{
    public bool OnboardingShown { get; init; }
    public bool AutoConnect { get; init; }

    /// <summary>Run GalraVio when the user signs in.</summary>
    public bool LaunchAtStartup { get; init; } = true;

    /// <summary>Closing the window hides to tray instead of exiting.</summary>
    public bool CloseToTray { get; init; } = true;

    /// <summary>Block ad domains.</summary>
    public bool BlockAds { get; init; } = true;

    /// <summary>Write DEBUG-level records to the diagnostic log. Default off.</summary>
    public bool VerboseLog { get; init; }

    /// <summary>
    /// "off" | "include" | "exclude".
    /// </summary>
    public string SplitMode { get; init; } = "off";

    /// <summary>Executables the user added to the split list (full paths).</summary>
    public IReadOnlyList<SplitApp> SplitApps { get; init; } = System.Array.Empty<SplitApp>();

    /// <summary>Server and subscription file chosen last time.</summary>
    public long? SelectedTelegramId { get; init; }
    public long? SelectedFileId { get; init; }
    public string? LastCountry { get; init; }
    /// <summary>
    /// These "ru" defaults apply only when a saved file lacks the key, since a fresh install gets
    /// its languages from Load; Sanitize turns an unknown email language back into "ru" but an
    /// unknown UI language into "en".
    /// </summary>
    public string EmailLanguage { get; init; } = "ru";
    public string UiLanguage { get; init; } = "ru";

    /// <summary>The one-time "the app is still running in the tray" hint was shown — never again.</summary>
    public bool TrayHintShown { get; init; }

    /// <summary>Server-pushed UI strings in the active language, cached across launches.</summary>
    public IReadOnlyDictionary<string, string>? HostStrings { get; init; }
}

/// <summary>
/// Thread-safe file-backed store.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>
    /// The camelCase names are the keys ApplyPatch compares through ToCamel, and Never writes null
    /// properties too, so they still appear as keys in the merged object.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never
    };

    private readonly string _path = Path.Combine(OwConstants.UserDataDir, "settings.json");
    private readonly object _lock = new();
    /// <summary>
    /// This field is only ever replaced with a new record, never changed in place, so Current hands
    /// out a snapshot.
    /// </summary>
    private AppSettings _current;

    /// <summary>(oldSettings, newSettings) on every actual change.</summary>
    public event System.Action<AppSettings, AppSettings>? Changed;

    public SettingsStore() { _current = Load(); }

    public AppSettings Current { get { lock (_lock) return _current; } }

    private AppSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and yields a plain default
            // record, with "ru" languages and not the culture-based ones below.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings();
        }
        catch { /* corrupted settings fall back to defaults instead of blocking the app */ }

        // First sign-in on this PC: inherit the display language from Windows when it is one the
        // UI ships; everything else is English rather than a language nobody on that machine reads.
        var system = System.Globalization.CultureInfo.CurrentUICulture;
        // For example, es-MX gives "es", which is kept as the email language, while de-DE falls
        // through to "en".
        var code = system.TwoLetterISOLanguageName;
        return new AppSettings
        {
            UiLanguage = OwConstants.MatchUiLanguage(system.Name) ?? "en",

            // Mailed access texts exist in a few languages; any other Windows language gets the English text.
            EmailLanguage = (code is "ru" or "be" or "en" or "es" or "zh") ? code : "en"
        };
    }

    /// <summary>Atomic update: read-modify-write under one lock, then persist.</summary>
    public AppSettings Update(System.Func<AppSettings, AppSettings> change)
    {
        AppSettings old, neo;
        lock (_lock)
        {
            old = _current;
            // The change runs, is sanitized and is saved while the lock is held, so concurrent
            // updates apply in turn and each one sees the result of the one before.
            neo = Sanitize(change(old));
            _current = neo;
            Save(neo);
        }
        // Changed is raised after the lock is released, so slow handlers do not hold up other
        // threads reading Current.
        if (JsonSerializer.Serialize(old, Json) != JsonSerializer.Serialize(neo, Json)) Changed?.Invoke(old, neo);
        return neo;
    }

    /// <summary>
    /// Apply a UI-owned settings patch through one validator.
    /// Merge only keys already present on the current settings form.
    /// A bogus patch leaves the current settings unchanged.
    /// </summary>
    public AppSettings ApplyPatch(JsonObject? patch)
    {
        // A null patch returns the snapshot without saving or raising Changed.
        if (patch is null) return Current;
        return Update(s =>
        {
            // The current settings become a camelCase JSON object, so a patch key that matches no
            // property is simply not merged.
            var merged = (JsonSerializer.SerializeToNode(s, Json)?.AsObject() ?? new JsonObject());
            foreach (var (k, v) in patch)
                // TrayHintShown is shell UI state; HostStrings are not patched from the page.
                if (merged.ContainsKey(k) && k != nameof(AppSettings.TrayHintShown).ToCamel() && k != nameof(AppSettings.HostStrings).ToCamel())
                    merged[k] = v?.DeepClone();
            try
            {
                // A value of the wrong type, such as "autoConnect": "yes", throws JsonException;
                // the whole patch is then dropped and s goes back through Sanitize unchanged.
                return JsonSerializer.Deserialize<AppSettings>(merged, Json) ?? s;
            }
            catch (JsonException)
            {
                return s;
            }
        });
    }

    /// <summary>
    /// Defence: the UI is hostile web content that shares this process, so settings are allow-listed
    /// and type-checked before they are saved or reach the core. Anything unexpected snaps back to a
    /// known value instead of propagating.
    /// </summary>
    private static AppSettings Sanitize(AppSettings s) => s with
    {
        SplitMode = s.SplitMode is "include" or "exclude"
            ? s.SplitMode : "off",

        SplitApps = (s.SplitApps ?? System.Array.Empty<SplitApp>())
            .Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Path) && a.Path.Length < 1024)
            .DistinctBy(a => a.Path.Trim().ToLowerInvariant())
            .Take(256)
            .Select(a => a with { Path = a.Path.Trim(), Name = string.IsNullOrWhiteSpace(a.Name) ? Path.GetFileNameWithoutExtension(a.Path) : a.Name.Trim() })
            .ToList(),

        EmailLanguage = s.EmailLanguage is "ru" or "be" or "en" or "es" or "zh" ? s.EmailLanguage : "ru",
        UiLanguage = OwConstants.UiLanguages.Contains(s.UiLanguage) ? s.UiLanguage : "en",

        // The server-pushed overrides are host-written, but they are still a wire from the network.
        HostStrings = s.HostStrings?.Where(kv => kv.Key.Length <= 40 && kv.Value is { Length: > 0 and <= 400 } && kv.Key.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')).Take(64).ToDictionary(kv => kv.Key, kv => kv.Value)
    };

    private void Save(AppSettings s)
    {
        try
        {
            Directory.CreateDirectory(OwConstants.UserDataDir);
            var tempPath = _path + ".tmp";
            // The new content goes to a temporary file first and is then moved over the target, so
            // an interrupted write leaves the previous settings.json whole.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(s, Json));
            // If saving fails, _current has already been replaced, so the new values stay in
            // effect for this run.
            File.Move(tempPath, _path, overwrite: true);
        }
        catch { /* read-only app directory must not break normal use */ }
    }
}

internal static class StringCase
{
    /// <summary>
    /// Only the first character is lowercased, so "TrayHintShown" becomes "trayHintShown", the same
    /// key the camelCase policy writes; an empty string is returned as is.
    /// </summary>
    public static string ToCamel(this string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];
}

/// <summary>
/// The selected plan and its server keys, kept in one encrypted file.
/// </summary>
public sealed class SubscriptionProfileCache
{
    private static readonly string[] LegacyFiles = ["keycache.dat", "keycache.dat.tmp"];

    private readonly GalraVio.Core.Logging.FileLog _log;
    /// <summary>
    /// The file holds at most one profile, so a write for another account replaces whatever was
    /// stored.
    /// </summary>
    private readonly SecureFile<GalraVio.Core.Vless.KeyCache> _file = new("subscription-profiles-v2.dat", "keycache", 2);
    private readonly object _lock = new();

    /// <summary>
    /// This is set only when every legacy deletion succeeded, so a failed cleanup is retried on the
    /// next Read or Write.
    /// </summary>
    private bool _legacyCleared;

    public SubscriptionProfileCache(GalraVio.Core.Logging.FileLog log)
    {
        _log = log;
        PurgeLegacy();
    }

    /// <summary>Only the exact, still-fresh profile may be used when opening an overlay.</summary>
    public GalraVio.Core.Vless.KeyCache? Read(string email, long telegramUserId, long fileId)
    {
        lock (_lock)
        {
            PurgeLegacy();
            var cached = _file.Read();
            // The stored entry is returned only when it matches all three identifiers and is
            // usable at the current UTC time; otherwise the result is null, while the file stays
            // on disk.
            return cached is not null && cached.Matches(email, telegramUserId, fileId) && cached.IsUsable(DateTimeOffset.UtcNow)
                ? cached
                : null;
        }
    }

    /// <summary>
    /// The stored profile for this email and file, even when it cannot be used.
    /// The caller decides whether it is usable and whether a stale copy is permitted.
    /// </summary>
    public GalraVio.Core.Vless.KeyCache? ReadLatest(string email, long fileId)
    {
        lock (_lock)
        {
            var cached = _file.Read();
            // The stored entry's own Telegram id is passed back in, so only the email and file id
            // come from the caller.
            return cached is { IsValid: true } && cached.Matches(email, cached.TelegramUserId, fileId) ? cached : null;
        }
    }

    /// <summary>Keep the newest proof per client or Telegram/file identity, and only while usable.</summary>
    public void Write(GalraVio.Core.Vless.KeyCache entry)
    {
        lock (_lock)
        {
            PurgeLegacy();

            // One on-disk profile. Never let an older response replace a newer success for the
            // same account, even when both have valid keys and timestamps.
            entry = entry with { FormatVersion = GalraVio.Core.Vless.KeyCache.CurrentFormatVersion };
            // An unusable entry is dropped and the stored profile stays as it was.
            if (!entry.IsUsable(DateTimeOffset.UtcNow))
            {
                return;
            }

            var current = _file.Read();
            // Only a valid, matching stored entry fetched strictly later blocks the write: stored
            // at 10:05 and incoming at 10:00 is kept, while equal times let the new entry replace
            // it.
            if (current is { IsValid: true } && current.Matches(entry.Email, entry.TelegramUserId, entry.FileId) && current.FetchedAt > entry.FetchedAt)
            {
                return;
            }

            _file.Write(entry);
        }
    }

    /// <summary>Forget a profile proven invalid; never remove a different client's key.</summary>
    public void DeleteIfMatches(string email, long telegramUserId, long fileId)
    {
        lock (_lock)
        {
            // A missing file reads as null, the comparison with true fails, and nothing is
            // deleted.
            if (_file.Read()?.Matches(email, telegramUserId, fileId) == true)
            {
                _file.Delete();
            }
        }
    }

    public void Delete()
    {
        lock (_lock)
        {
            // Unlike DeleteIfMatches, this removes the profile whatever account it belongs to.
            _file.Delete();
        }
    }

    /// <summary>
    /// Remove every generation written by the shared-cache implementation before it.
    ///
    /// These files could contain a subscription from another mode. Deleting one is safer than
    /// trying to infer mode, profile, user and time from untrusted encrypted data.
    /// </summary>
    private void PurgeLegacy()
    {
        if (_legacyCleared)
        {
            return;
        }

        bool existed = false;
        bool removedAll = true;
        foreach (var file in LegacyFiles)
        {
            var path = Path.Combine(OwConstants.UserDataDir, file);
            try
            {
                // File.Delete does not throw for a missing file, so absent legacy files count as
                // removed, and existed records whether any file was actually there.
                existed |= File.Exists(path);
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are caught; any other exception propagates to the
                // constructor, Read or Write that called here.
                removedAll = false;
            }
        }

        _legacyCleared = removedAll;
        if (!removedAll)
        {
            // The warning is logged on every failed attempt, whereas the info line below is logged
            // at most once, because success sets _legacyCleared.
            _log.Warn("vpn", "legacy VPN profile cache cleanup failed");
        }
        else if (existed)
        {
            _log.Info("vpn", "legacy VPN profile cache removed");
        }
    }
}
