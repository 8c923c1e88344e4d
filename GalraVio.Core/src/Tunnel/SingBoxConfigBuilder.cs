/*
 * Turns CoreBuildOptions into the engine's JSON configuration, with logging, DNS, inbounds,
 * outbounds, a controller API and an ordered list of routing rules. Build assembles the tree and
 * BuildJson writes it out indented. Relayed traffic always leaves through a loopback SOCKS
 * outbound to the bridge process. Private addresses, the service's own hosts, the app's folders
 * and listed or unlisted apps, depending on split mode, are routed direct ahead of the final proxy
 * route.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace GalraVio.Core.Tunnel;

public static class SingBoxConfigBuilder
{
    /// <summary>
    /// Config sections refer to each other by these tag strings, so changing one here changes every
    /// reference built below.
    /// </summary>
    public const string ProxyTag = "proxy";
    public const string DirectTag = "direct";
    public const string TunTag = "tun-in";
    public const string ProbeTag = "probe-in";
    public const string ProxyInTag = "proxy-in";
    private const string DnsLocal = "dns-local";
    private const string DnsRemote = "dns-remote";

    /// <summary>
    /// Suffixes resolved by the local DNS server and routed direct, together with the key's host
    /// name when it is not an IP.
    /// </summary>
    public static readonly string[] ServiceDomains =
    [
        "galravio.example", "relay-service.example",
    ];

    public static readonly string[] PrivateCidrs =
    [
        "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "127.0.0.0/8",
        "169.254.0.0/16", "100.64.0.0/10", "224.0.0.0/4", "255.255.255.255/32",
    ];

    public static string BuildJson(CoreBuildOptions o)
    {
        return Build(o).ToJsonString(new() { WriteIndented = true });
    }

    public static JsonObject Build(CoreBuildOptions o)
    {
        // ProcessPath is matched against the full executable path, so one
        // regex entry covers arbitrarily many apps.
        bool useAllow = o.SplitMode == SplitMode.Include && o.Apps.Count > 0;
        // Split routing applies only when apps are listed; Include or Exclude with no apps leaves
        // both flags false, so all traffic follows the default route.
        bool useBlock = o.SplitMode == SplitMode.Exclude && o.Apps.Count > 0;

        // One regex array serves both modes: Exclude sends these apps direct, Include uses an
        // inverted rule so every other process goes direct.
        var allowList = new JsonArray(o.Apps
            .Select(a => (JsonNode)a.ToGoRegex())
            .ToArray());
        var selfList = o.SelfFolders.Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => (JsonNode)new AppMatch(AppMatchKind.Folder, f).ToGoRegex())
            .ToArray();

        var overrideHosts = new List<string>(ServiceDomains);
        // An IP literal is left out because only names go through DNS and domain_suffix matching.
        if (!System.Net.IPAddress.TryParse(o.Key.Host, out _)) overrideHosts.Add(o.Key.Host);

        var bridge = o.XrayBridge;

        // DNS falls back to the remote server through the proxy, except in Include mode, where
        // most traffic is direct and so uses the local resolver.
        var root = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["level"] = o.Verbose ? "debug" : "warn",
                ["timestamp"] = true,
                ["output"] = o.LogPath,
            },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "local", ["tag"] = DnsLocal },
                    new JsonObject { ["type"] = "https", ["tag"] = DnsRemote, ["server"] = "1.1.1.1", ["detour"] = ProxyTag }
                ),
                ["rules"] = new JsonArray(new JsonObject
                {
                    ["domain_suffix"] = Arr(overrideHosts),
                    ["action"] = "route",
                    ["server"] = DnsLocal,
                }),
                ["final"] = useAllow ? DnsLocal : DnsRemote,
                ["strategy"] = "ipv4_only",
            },
        };

        var inbounds = new JsonArray();
        // Every inbound value other than SystemProxy gets the adapter.
        if (o.Inbound != CoreInbound.SystemProxy)
        {
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun",
                ["tag"] = TunTag,
                ["interface_name"] = OwConstants.TunInterfaceName,
                ["address"] = new JsonArray("172.19.0.1/30"),
                ["mtu"] = o.Mtu,
                ["auto_route"] = true,
                ["strict_route"] = true,
                ["stack"] = "mixed",
            });
        }
        else
        {
            inbounds.Add(new JsonObject
            {
                ["type"] = "mixed",
                ["tag"] = ProxyInTag,
                ["listen"] = "127.0.0.1",
                ["listen_port"] = o.ProxyPort,
            });
        }
        // The probe listener is added in every mode, and the first routing rule sends it through
        // the proxy whatever the split settings.
        inbounds.Add(new JsonObject
        {
            ["type"] = "mixed",
            ["tag"] = ProbeTag,
            ["listen"] = "127.0.0.1",
            ["listen_port"] = o.ProbePort,
        });
        root["inbounds"] = inbounds;

        root["outbounds"] = new JsonArray(
            BuildBridge(bridge),
            new JsonObject { ["type"] = DirectTag, ["tag"] = DirectTag }
        );

        root["experimental"] = new JsonObject
        {
            ["clash_api"] = new JsonObject
            {
                ["external_controller"] = $"127.0.0.1:{o.ControllerPort}",
                ["secret"] = o.ControllerSecret,
            },
        };

        // Rules are kept in priority order, with the probe rule first so probe traffic skips every
        // later direct or reject rule.
        var rules = new JsonArray(
            new JsonObject { ["inbound"] = ProbeTag, ["action"] = "route", ["outbound"] = ProxyTag },
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_is_private"] = true, ["action"] = "route", ["outbound"] = DirectTag },
            new JsonObject { ["domain_suffix"] = Arr(overrideHosts), ["action"] = "route", ["outbound"] = DirectTag }
        );

        // Index 1 puts the bridge rule after the probe rule but ahead of sniffing, so the bridge's
        // own connections go direct.
        if (o.Inbound == CoreInbound.Tun)
        {
            // The xray bridge process itself is kept off the tunnel.
            rules.Insert(1, new JsonObject
            {
                ["process_path_regex"] = new JsonArray(new AppMatch(AppMatchKind.Exe, bridge.ExecutablePath).ToGoRegex()),
                ["action"] = "route",
                ["outbound"] = DirectTag,
            });
        }

        if (selfList.Length > 0)
        {
            rules.Add(new JsonObject { ["process_path_regex"] = new JsonArray(selfList), ["action"] = "route", ["outbound"] = DirectTag });
        }
        // Exclude mode: listed apps go direct and everything else reaches the final proxy route.
        if (useBlock)
        {
            rules.Add(new JsonObject { ["process_path_regex"] = allowList, ["action"] = "route", ["outbound"] = DirectTag });
        }
        if (useAllow)
        {
            // everything else must stay off the tunnel.
            rules.Add(new JsonObject
            {
                ["process_path_regex"] = allowList,
                ["invert"] = true,
                ["action"] = "route",
                ["outbound"] = DirectTag,
            });
        }
        // Mail submission ports are rejected.
        rules.Add(new JsonObject
        {
            ["network"] = "tcp",
            ["port"] = new JsonArray(25, 465, 587),
            ["action"] = "reject",
        });
        // QUIC is rejected so browsers fall back to TCP.
        rules.Add(new JsonObject
        {
            ["network"] = "udp",
            ["port"] = 443,
            ["action"] = "reject",
        });
        // The ad list applies only to traffic that no earlier rule has already routed.
        if (o.BlockAds)
        {
            rules.Add(new JsonObject
            {
                ["domain_suffix"] = Arr(AdBlockList.Domains),
                ["action"] = "reject",
            });
        }

        // Traffic matched by no rule is relayed through the proxy, and domain names are resolved
        // with the local DNS server.
        var route = new JsonObject { ["rules"] = rules, ["final"] = ProxyTag };
        if (o.Inbound == CoreInbound.Tun)
        {
            route["auto_detect_interface"] = true;
        }
        route["default_domain_resolver"] = DnsLocal;

        root["route"] = route;
        return root;
    }

    /// <summary>
    /// The only relayed outbound is SOCKS5 to the bridge on loopback, using the bridge's
    /// credentials.
    /// </summary>
    private static JsonObject BuildBridge(XrayBridgeOptions bridge)
    {
        return new JsonObject
        {
            ["type"] = "socks",
            ["tag"] = ProxyTag,
            ["version"] = "5",
            ["server"] = "127.0.0.1",
            ["server_port"] = bridge.Port,
            ["username"] = bridge.Username,
            ["password"] = bridge.Password,
        };
    }

    /// <summary>
    /// Returns a fresh array on each call because a JsonNode can belong to only one parent, which
    /// is why the DNS and route rules each call Arr.
    /// </summary>
    private static JsonArray Arr(IEnumerable<string> items) => new(items.Select(s => (JsonNode)s).ToArray());
}

public static class SplitModes
{
    /// <summary>
    /// Input is trimmed and lowercased, so " Include " gives Include, while null, blank or unknown
    /// text gives Off.
    /// </summary>
    public static SplitMode Parse(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "include" => SplitMode.Include,
        "exclude" => SplitMode.Exclude,
        _ => SplitMode.Off,
    };

    /// <summary>
    /// Writes the names Parse accepts, so Parse(m.ToWire()) returns m for all three modes.
    /// </summary>
    public static string ToWire(this SplitMode m) => m switch
    {
        SplitMode.Include => "include",
        SplitMode.Exclude => "exclude",
        _ => "off",
    };
}
