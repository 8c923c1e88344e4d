/*
 * Reads the vless:// access links of a subscription. Only the XHTTP transport over TLS is
 * supported; the query names the TLS and XHTTP settings (sni, fp, alpn, pcs, vcn; host, path,
 * mode, extra) and the fragment is the remark, which may begin with a flag emoji. Parse throws a
 * VlessParseException naming what is wrong; TryParseSubscriptionProfile gives null instead.
 */
using System.Globalization;
using System.Text.Json;

namespace GalraVio.Core.Vless;

public static class VlessParser
{
    /// <summary>
    /// Only VlessParseException becomes null here; an exception of any other type still reaches the
    /// caller.
    /// </summary>
    public static VlessConfig? TryParseSubscriptionProfile(string? url)
    {
        try { return Parse(url); }
        catch (VlessParseException) { return null; }
    }

    public static VlessConfig Parse(string? url)
    {
        // The scheme check ignores case and leading whitespace, and the whole link is trimmed
        // before the prefix is cut off.
        if (url is null || !url.TrimStart().StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            throw new VlessParseException(VlessParseError.NotAVlessUri, "not a vless:// link");
        var rest = url.Trim()["vless://".Length..];
        var (fragment, queryText) = ("", "");
        // The first '#' is split off before any '?' is searched for, so a '?' inside the remark
        // never starts the query.
        if (rest.IndexOf('#') is >= 0 and var hash) (rest, fragment) = (rest[..hash], rest[(hash + 1)..]);
        if (rest.IndexOf('?') is >= 0 and var q) (rest, queryText) = (rest[..q], rest[(q + 1)..]);
        rest = rest.TrimEnd('/');
        // If the link has no '@', the uuid is empty, Guid.TryParse fails and MissingUuid is
        // thrown.
        var at = rest.LastIndexOf('@');
        var uuid = at < 0 ? "" : Uri.UnescapeDataString(rest[..at]);
        if (!Guid.TryParse(uuid, out _))
            throw new VlessParseException(VlessParseError.MissingUuid, "missing or malformed uuid");
        var authority = rest[(at + 1)..];
        var colon = authority.LastIndexOf(':');
        // This keeps an IPv6 literal's own colons from being read as the port separator. For
        // "[::1]:443" the last colon (5) lies after ']' (4), so the port is 443. For "[::1]" the
        // last colon (2) lies before ']' (4), so there is no port.
        if (colon < authority.LastIndexOf(']')) colon = -1;
        var host = (colon < 0 ? authority : authority[..colon]).Trim('[', ']');
        if (host.Length == 0)
            throw new VlessParseException(VlessParseError.MissingHost, "missing host");
        var port = VlessConfig.DefaultPort;
        // A trailing colon with nothing after it, as in "host:", fails int.TryParse and is
        // reported as a bad port.
        if (colon >= 0 && (!int.TryParse(authority[(colon + 1)..], out port) || port is < 1 or > 65535))
            throw new VlessParseException(VlessParseError.Unsupported, "bad port");

        // Names ignore case, so a repeated name keeps only its last value. A pair without '=' maps
        // to an empty string.
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in queryText.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var name = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            query[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        // Get trims the value and returns "" for a missing name, so a missing setting and an empty
        // one are treated the same.
        string Get(string name) => query.TryGetValue(name, out var v) ? v.Trim() : "";

        if (!Get("type").Equals("xhttp", StringComparison.OrdinalIgnoreCase)
            || !Get("security").Equals("tls", StringComparison.OrdinalIgnoreCase))
            throw new VlessParseException(VlessParseError.Unsupported, "only xhttp over tls is supported");
        var sni = Get("sni");
        if (sni.Length == 0)
            throw new VlessParseException(VlessParseError.MissingSni, "missing sni");

        JsonElement? extra = null;
        if (Get("extra") is { Length: > 0 } extraText)
        {
            // Clone gives a copy of the element that stays valid apart from the parsed
            // JsonDocument.
            try { extra = JsonDocument.Parse(extraText).RootElement.Clone(); }
            catch (JsonException) { throw new VlessParseException(VlessParseError.Unsupported, "extra is not JSON"); }
        }
        // An empty path falls back to "/" and an empty mode to "auto". An alpn of "h2, http/1.1"
        // becomes ["h2", "http/1.1"].
        var xhttp = new XhttpOptions(
            Get("host"),
            Get("path") is { Length: > 0 } path ? path : "/",
            Get("mode") is { Length: > 0 } mode ? mode : "auto",
            Get("alpn").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Get("pcs"),
            Get("vcn"),
            extra);

        var (flag, remark) = SplitFlag(Uri.UnescapeDataString(fragment).Trim());
        return new VlessConfig(uuid, host, port, Get("fp"), sni, xhttp, remark, flag);
    }

    /// <summary>A flag is a pair of regional indicator symbols at the start of the remark.</summary>
    private static (string Flag, string Remark) SplitFlag(string remark)
    {
        var e = StringInfo.GetTextElementEnumerator(remark);
        if (!e.MoveNext()) return ("", remark);
        var first = (string)e.Current;
        // A flag takes four UTF-16 units, two surrogate pairs. Only the first code point's range
        // is checked before the element counts as a flag, and the text after it is trimmed to form
        // the remark.
        var isFlag = first.Length == 4 && char.ConvertToUtf32(first, 0) is >= 0x1F1E6 and <= 0x1F1FF;
        return isFlag ? (first, remark[first.Length..].Trim()) : ("", remark);
    }
}
