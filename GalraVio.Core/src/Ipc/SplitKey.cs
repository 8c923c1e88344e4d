/*
 * Turns a split mode and app list into a short comparable string, so the same setup always gives
 * the same key.
 */
using System.Security.Cryptography;
using System.Text;
using GalraVio.Core.Tunnel;

namespace GalraVio.Core.Ipc;

/// <summary>
/// A stable fingerprint of the tunnel's app-split configuration — compared
/// against TunnelStatus's SplitKey so a split change forces an honest
/// reconnect instead of being reported as already connected while still
/// running the old split.
/// </summary>
public static class SplitKey
{
    public static string Of(SplitMode mode, IEnumerable<AppMatchDto> apps)
    {
        // Lowercasing, Distinct and an ordinal sort make input order, letter case and duplicates
        // irrelevant to the hash.
        var entries = apps.Select(a => $"{a.Kind}:{a.Value.ToLowerInvariant()}")
            .Distinct()
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();
        // Off mode and an empty list both give "off", so Include with no apps matches Off.
        if (mode == SplitMode.Off || entries.Count == 0) return "off";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', entries)));
        // Gives ToWire's text, a colon, then 16 uppercase hex characters from the first 8 of the
        // 32 digest bytes.
        return $"{SplitModes.ToWire(mode)}:{Convert.ToHexString(digest, 0, 8)}";
    }
}
