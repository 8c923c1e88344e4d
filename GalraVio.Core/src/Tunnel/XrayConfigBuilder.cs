/*
 * Turns one parsed profile into the Xray bridge's JSON configuration: a password-protected SOCKS
 * inbound on loopback that sing-box forwards to, and a VLESS outbound over XHTTP and TLS to the
 * resolved server address. In TUN mode the outbound is bound to the physical adapter so that it
 * never loops back into the tunnel.
 */
using System.Text.Json.Nodes;
using GalraVio.Core.Vless;

namespace GalraVio.Core.Tunnel;

public static class XrayConfigBuilder
{
    /// <param name="errorLogPath">Where Xray writes its log; null keeps it on stderr.</param>
    /// <param name="upstreamInterface">Adapter the outbound is bound to, or null.</param>
    public static string BuildJson(VlessConfig key, string serverIp, int bridgePort, string user, string password,
        string? errorLogPath, string? upstreamInterface)
    {
        var tls = new JsonObject { ["serverName"] = key.Sni };
        if (key.Fingerprint.Length > 0) tls["fingerprint"] = key.Fingerprint;
        if (key.Xhttp.Alpn.Count > 0) tls["alpn"] = new JsonArray(key.Xhttp.Alpn.Select(a => (JsonNode)a).ToArray());
        if (key.Xhttp.PinnedPeerCertSha256.Length > 0) tls["pinnedPeerCertSha256"] = key.Xhttp.PinnedPeerCertSha256;
        if (key.Xhttp.VerifyPeerCertByName.Length > 0) tls["verifyPeerCertByName"] = key.Xhttp.VerifyPeerCertByName;

        var xhttp = new JsonObject { ["path"] = key.Xhttp.Path, ["mode"] = key.Xhttp.Mode };
        if (key.Xhttp.Host.Length > 0) xhttp["host"] = key.Xhttp.Host;
        if (key.Xhttp.Extra is { } extra) xhttp["extra"] = JsonNode.Parse(extra.GetRawText());

        var stream = new JsonObject
        {
            ["network"] = "xhttp",
            ["security"] = "tls",
            ["tlsSettings"] = tls,
            ["xhttpSettings"] = xhttp,
        };
        if (upstreamInterface != null) stream["sockopt"] = new JsonObject { ["interface"] = upstreamInterface };

        var log = new JsonObject { ["loglevel"] = "warning" };
        if (errorLogPath != null) log["error"] = errorLogPath;

        var root = new JsonObject
        {
            ["log"] = log,
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "bridge-in",
                ["listen"] = "127.0.0.1",
                ["port"] = bridgePort,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject
                {
                    ["auth"] = "password",
                    ["accounts"] = new JsonArray(new JsonObject { ["user"] = user, ["pass"] = password }),
                    ["udp"] = true,
                },
            }),
            ["outbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "proxy",
                ["protocol"] = "vless",
                ["settings"] = new JsonObject
                {
                    ["vnext"] = new JsonArray(new JsonObject
                    {
                        ["address"] = serverIp,
                        ["port"] = key.Port,
                        ["users"] = new JsonArray(new JsonObject { ["id"] = key.Uuid, ["encryption"] = "none" }),
                    }),
                },
                ["streamSettings"] = stream,
            }),
        };
        return root.ToJsonString();
    }
}
