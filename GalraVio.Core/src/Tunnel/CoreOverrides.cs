/*
 * Optional machine-local tuning of the core, read from a small JSON file such as {"mtu": 1400}.
 * A missing or unreadable file gives no overrides.
 */
using System.Text.Json;
using GalraVio.Core.Logging;

namespace GalraVio.Core.Tunnel;

public sealed class CoreOverrides
{
    public CoreOverrides(int? mtu) => Mtu = mtu;

    public int? Mtu { get; }

    public static CoreOverrides Load(string path, FileLog log)
    {
        if (!File.Exists(path)) return new CoreOverrides(null);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return new CoreOverrides(doc.RootElement.TryGetProperty("mtu", out var mtu) ? mtu.GetInt32() : null);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException)
        {
            log.Warn("tunnel", "core overrides ignored: " + ex.Message);
            return new CoreOverrides(null);
        }
    }
}
