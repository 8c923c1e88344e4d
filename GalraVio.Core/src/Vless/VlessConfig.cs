/*
 * Holds immutable settings for one VLESS connection, with its XHTTP transport options nested as a
 * record and raw Extra JSON kept optional.
 */
using System.Text.Json;

namespace GalraVio.Core.Vless;

public sealed record VlessConfig(
    string Uuid, string Host, int Port, string Fingerprint, string Sni, XhttpOptions Xhttp, string Remark, string FlagEmoji)
{
    public const int DefaultPort = 443;
}

public sealed record XhttpOptions(
    string Host, string Path, string Mode, IReadOnlyList<string> Alpn, string PinnedPeerCertSha256,
    string VerifyPeerCertByName, JsonElement? Extra);
