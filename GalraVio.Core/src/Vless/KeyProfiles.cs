/*
 * Turns a key's JSON status reply into a SubscriptionProfiles result. FromApi maps profile_status,
 * requires a busy key, reads the snapshot timestamps, checks them with IsValidWindow and filters
 * access_urls through Ordered. Every rejection returns an empty list with zero timestamps.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace GalraVio.Core.Vless;

public static class KeyProfiles
{
    /// <summary>
    /// Caps the snapshot lifetime and how far fetchedAt may run ahead of now, both in seconds.
    /// </summary>
    public const int MaxSnapshotAgeSeconds = 120;

    public static SubscriptionProfiles FromApi(JsonNode? key, DateTimeOffset now)
    {
        // Null, missing or non-object replies yield Unknown.
        if (key is not JsonObject body) return new(KeyProfileStatus.Unknown, [], 0, 0);
        var status = ReadString(body["profile_status"]) switch
        {
            "ready" => KeyProfileStatus.Ready,
            "reissue_required" => KeyProfileStatus.ReissueRequired,
            "temporarily_unavailable" => KeyProfileStatus.TemporarilyUnavailable,
            "pending" => KeyProfileStatus.Pending,
            "inactive" => KeyProfileStatus.Inactive,
            "blocked" => KeyProfileStatus.Blocked,
            _ => KeyProfileStatus.Unknown
        };
        if (status != KeyProfileStatus.Ready) return new(status, [], 0, 0);
        // A ready key whose status is not exactly busy is reported as Inactive.
        if (ReadString(body["status"]) != "busy") return new(KeyProfileStatus.Inactive, [], 0, 0);
        var source = ReadString(body["profile_source"]);
        long fetchedAt = 0, expiresAt = 0;
        // Other sources, or an unparsable timestamp, leave both values at 0, which the window
        // check then rejects.
        if (source is "subscription" or "cache")
        {
            var parsedFetchedAt = ReadInt64(body["profiles_fetched_at"]);
            var parsedExpiresAt = ReadInt64(body["profiles_expires_at"]);
            if (parsedFetchedAt is not null && parsedExpiresAt is not null)
            {
                fetchedAt = parsedFetchedAt.Value;
                expiresAt = parsedExpiresAt.Value;
            }
        }
        if (!IsValidWindow(fetchedAt, expiresAt, now))
            return new(KeyProfileStatus.TemporarilyUnavailable, [], 0, 0);
        var urls = Ordered((body["access_urls"] as JsonArray)?.Select(ReadString));
        return urls.Count == 0
            ? new(KeyProfileStatus.TemporarilyUnavailable, [], 0, 0)
            : new(KeyProfileStatus.Ready, urls, fetchedAt, expiresAt);
    }

    /// <summary>
    /// Example: fetched 1000, expires 1100, now 1050 passes; expires 1200 fails because its
    /// 200-second lifetime exceeds 120.
    /// </summary>
    public static bool IsValidWindow(long fetchedAt, long expiresAt, DateTimeOffset now)
    {
        var nowSeconds = now.ToUnixTimeSeconds();
        return fetchedAt > 0 && expiresAt > fetchedAt
            && expiresAt - fetchedAt <= MaxSnapshotAgeSeconds
            && expiresAt > nowSeconds
            && fetchedAt <= nowSeconds + MaxSnapshotAgeSeconds;
    }

    /// <summary>
    /// Trimming before Distinct merges entries that differ only by outer spaces; non-string array
    /// items arrive as null and are dropped as blank.
    /// </summary>
    public static IReadOnlyList<string> Ordered(IEnumerable<string>? urls)
        => (urls ?? [])
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url.Trim())
            .Distinct(StringComparer.Ordinal)
            .Where(url => VlessParser.TryParseSubscriptionProfile(url) is not null)
            .ToArray();

    /// <summary>
    /// Gives null for absent nodes and for values that are not strings.
    /// </summary>
    public static string? ReadString(JsonNode? value)
        => value is JsonValue json && json.TryGetValue<string>(out var text) ? text : null;

    public static long? ReadInt64(JsonNode? value)
        => value is JsonValue json && json.TryGetValue<long>(out var number) ? number : null;
}
