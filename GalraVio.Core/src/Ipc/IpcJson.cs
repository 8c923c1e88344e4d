/*
 * Holds one serializer configuration shared by service and interface, with thin wrappers, so both
 * sides agree on camelCase names, string enums and omitted nulls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalraVio.Core.Ipc;

/// <summary>
/// Shared serializer settings for both the service and the UI. Commands and
/// events are NDJSON: one object per line, "\n" terminated. No length prefix —
/// JSON has no embedded newlines once the writer escapes them, and line framing
/// is trivially debuggable (just tail the pipe with netcat-equivalent tooling).
/// </summary>
public static class IpcJson
{
    /// <summary>Hard cap on any single inbound line, applied at the I/O layer
    /// before the line is ever materialized.
    /// Not passed to JsonSerializer itself — the line length check on raw char
    /// counts is what actually matters here: a single multi-hundred-MB JSON
    /// string field is exactly what this cap is guarding against.</summary>
    public const int MaxLineChars = 512 * 1024;

    /// <summary>
    /// MaxDepth 16 makes reading throw a JsonException on deeper nesting. This shared instance
    /// becomes read-only once first used, so it cannot be modified afterwards.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        MaxDepth = 16,
    };

    /// <summary>
    /// Output is compact, with no indentation, so each message stays on one line as the line
    /// framing requires.
    /// </summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Returns null for the literal line "null", and throws JsonException on malformed text.
    /// </summary>
    public static T? Deserialize<T>(string line) => JsonSerializer.Deserialize<T>(line, Options);
}
