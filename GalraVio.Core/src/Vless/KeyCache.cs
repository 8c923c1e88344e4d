/*
 * Defines a subscription profile result and a per-customer cache of access links, with checks that
 * decide whether the cache may be reused. A cache counts only when Matches accepts the current
 * email, Telegram ID and file ID, and IsUsable holds for the current time. IsUsable joins
 * IsValid's structural checks, including that the links already equal their KeyProfiles.Ordered
 * order, with KeyProfiles.IsValidWindow.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalraVio.Core.Vless;

/// <summary>
/// Результат загрузки профилей подписки.
/// </summary>
/// <param name="Status">Состояние профилей.</param>
/// <param name="Urls">Ссылки профилей.</param>
/// <param name="FetchedAt">Когда получен ответ.</param>
/// <param name="ExpiresAt">До какого момента ответ годен.</param>
public sealed record SubscriptionProfiles(
    KeyProfileStatus Status,
    IReadOnlyList<string> Urls,
    long FetchedAt = 0,
    long ExpiresAt = 0);

/// <summary>
/// Кэш ссылок доступа, привязанный к почте, Telegram-ID и идентификатору файла.
/// </summary>
public sealed record KeyCache
{
    /// <summary>Текущая версия формата кэша.</summary>
    public const int CurrentFormatVersion = 2;

    /// <summary>
    /// The default is the current format, so a deserialized cache without this value counts as
    /// current; any other stored number fails IsValid.
    /// </summary>
    public int FormatVersion { get; init; } = CurrentFormatVersion;

    /// <summary>Электронная почта клиента, от имени которой получены данные.</summary>
    public string Email { get; init; } = "";

    /// <summary>Telegram-ID: кэш привязан к клиенту, а не только к конкретной почте.</summary>
    public long TelegramUserId { get; init; }

    public long FileId { get; init; }

    public string Country { get; init; } = "";

    /// <summary>Ссылки доступа в порядке <see cref="KeyProfiles.Ordered"/>.</summary>
    public IReadOnlyList<string> AccessUrls { get; init; } = [];

    /// <summary>
    /// IsValid needs ExpiresAt above FetchedAt by at most 120, so fetched 1000 and expiring 1120
    /// passes, while 1121 fails.
    /// </summary>
    public long FetchedAt { get; init; }
    public long ExpiresAt { get; init; }

    /// <summary>
    /// The email comparison ignores case, and a blank argument never matches; both IDs must be
    /// exactly equal.
    /// </summary>
    public bool Matches(string email, long telegramUserId, long fileId) =>
        !string.IsNullOrWhiteSpace(email) &&
        string.Equals(Email, email, StringComparison.OrdinalIgnoreCase) &&
        TelegramUserId == telegramUserId &&
        FileId == fileId;

    /// <summary>Пригоден ли кэш — формат, владелец, срок и порядок ссылок.</summary>
    [JsonIgnore]
    public bool IsValid =>
        FormatVersion == CurrentFormatVersion &&
        !string.IsNullOrWhiteSpace(Email) &&
        TelegramUserId > 0 &&
        FileId > 0 &&
        FetchedAt > 0 &&
        ExpiresAt > FetchedAt &&
        ExpiresAt - FetchedAt <= KeyProfiles.MaxSnapshotAgeSeconds &&
        AccessUrls is { Count: > 0 } &&
        AccessUrls.SequenceEqual(KeyProfiles.Ordered(AccessUrls), StringComparer.Ordinal);

    /// <summary>
    /// IsValid itself never looks at the clock, so only this method checks the stored window
    /// against the given moment.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) => IsValid && KeyProfiles.IsValidWindow(FetchedAt, ExpiresAt, now);
}
