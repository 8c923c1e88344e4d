/*
 * The published description of the newest release: its version code and name, notes, whether it
 * is mandatory or which oldest build is still supported, and one download per installer kind.
 * Artifact URLs may be relative; they resolve against the manifest's own URL. A manifest that is
 * not JSON or lacks its version gives null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalraVio.Core.Updates;

public sealed record UpdateArtifact(Uri Url, long Size, string Sha256);

public sealed record UpdateManifest
{
    public int VersionCode { get; init; }
    public string VersionName { get; init; } = "";
    public string? Notes { get; init; }
    public bool Mandatory { get; init; }
    public int MinSupportedCode { get; init; }
    /// <summary>Machine-wide installer, its MSI form, and the per-user installer.</summary>
    public UpdateArtifact? Exe { get; init; }
    public UpdateArtifact? Msi { get; init; }
    public UpdateArtifact? UserExe { get; init; }

    public static UpdateManifest? Parse(string json, Uri manifestUrl)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var code = o["versionCode"]?.GetValue<int>() ?? 0;
            var name = o["versionName"]?.GetValue<string>() ?? "";
            if (code <= 0 || name.Length == 0) return null;
            return new UpdateManifest
            {
                VersionCode = code,
                VersionName = name,
                Notes = o["notes"]?.GetValue<string>(),
                Mandatory = o["mandatory"]?.GetValue<bool>() ?? false,
                MinSupportedCode = o["minSupportedCode"]?.GetValue<int>() ?? 0,
                Exe = Artifact(o["exe"], manifestUrl),
                Msi = Artifact(o["msi"], manifestUrl),
                UserExe = Artifact(o["userExe"], manifestUrl),
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    private static UpdateArtifact? Artifact(JsonNode? node, Uri manifestUrl)
    {
        if (node is not JsonObject a) return null;
        var url = a["url"]?.GetValue<string>() ?? "";
        var size = a["size"]?.GetValue<long>() ?? 0;
        var sha256 = a["sha256"]?.GetValue<string>() ?? "";
        return url.Length > 0 && size > 0 && sha256.Length == 64 ? new UpdateArtifact(new Uri(manifestUrl, url), size, sha256) : null;
    }
}
