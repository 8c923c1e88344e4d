/*
 * Checks the pure builders without starting any process. AppMatch.ToGoRegex output is run through
 * .NET Regex. SplitKey.Of is checked for normalisation, SingBoxConfigBuilder for its inbounds and
 * route rules per inbound mode, split mode and ad blocking, and XrayConfigBuilder for the bridge
 * JSON it emits from a parsed link. The Options helper fixes distinct ports 20001–20004 and one
 * folder app, so assertions can locate inbounds and rules by their port or regex.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalraVio.Core.Ipc;
using GalraVio.Core.Tunnel;
using GalraVio.Core.Vless;

namespace GalraVio.Tests.Core;

public class TunnelRulesTests
{
    [Fact]
    public void Folder_and_package_rules_match_paths_below_them_only()
    {
        // A folder rule is case-insensitive and needs a path separator after the folder, so
        // "AppOther" does not match "App".
        var folder = new Regex(new AppMatch(AppMatchKind.Folder, @"C:\Tools\App\").ToGoRegex());
        Assert.Matches(folder, @"c:\tools\app\bin\app.exe");
        Assert.DoesNotMatch(folder, @"C:\Tools\AppOther\app.exe");

        // In a package rule the * wildcard spans version and architecture text, and the suffix
        // must follow it.
        var package = new Regex(new AppMatch(AppMatchKind.Package, @"C:\Program Files\WindowsApps\Vendor.App_*_abcdefghijklm").ToGoRegex());
        Assert.Matches(package, @"C:\Program Files\WindowsApps\Vendor.App_1.2.3.0_x64__abcdefghijklm\app.exe");
        // The wildcard does not match across a backslash, so a path that splits the name into two
        // folders fails.
        Assert.DoesNotMatch(package, @"C:\Program Files\WindowsApps\Vendor.App_1.2\x_abcdefghijklm\app.exe");
    }

    [Fact]
    public void SplitKey_ignores_order_case_and_duplicates_and_is_off_without_apps()
    {
        AppMatchDto F(string v) => new() { Kind = AppMatchKind.Folder, Value = v };
        var key = SplitKey.Of(SplitMode.Include, [F(@"C:\A"), F(@"C:\B")]);
        // A key has the form "include:" followed by 16 uppercase hex digits.
        Assert.Matches(@"^include:[0-9A-F]{16}$", key);
        // Reordering, a change of case and a duplicate entry all produce the same key.
        Assert.Equal(key, SplitKey.Of(SplitMode.Include, [F(@"c:\b"), F(@"C:\A"), F(@"C:\a")]));
        Assert.NotEqual(key, SplitKey.Of(SplitMode.Exclude, [F(@"C:\A"), F(@"C:\B")]));
        // An empty app list or mode Off both collapse to "off".
        Assert.Equal("off", SplitKey.Of(SplitMode.Include, []));
        Assert.Equal("off", SplitKey.Of(SplitMode.Off, [F(@"C:\A")]));
    }

    /// <summary>
    /// The bridge listens on 20001 with user "u" and password "p"; proxy, probe and controller use
    /// 20002, 20003 and 20004.
    /// </summary>
    private static CoreBuildOptions Options(CoreInbound inbound, SplitMode mode, bool blockAds) => new()
    {
        Key = VlessParser.Parse(Links.For("srv.example")),
        XrayBridge = new XrayBridgeOptions(20001, "u", "p", @"C:\GalraVio\core\xray.exe"),
        Inbound = inbound,
        ProxyPort = 20002, ProbePort = 20003, ControllerPort = 20004, ControllerSecret = "s",
        SplitMode = mode,
        Apps = [new AppMatch(AppMatchKind.Folder, @"C:\Games")],
        SelfFolders = [@"C:\GalraVio"],
        BlockAds = blockAds,
        LogPath = "core.log",
        Mtu = 1400,
    };

    private static JsonArray Rules(JsonObject config) => config["route"]!["rules"]!.AsArray();

    [Fact]
    public void Exclude_sends_listed_apps_direct_and_include_sends_all_others_direct()
    {
        var exclude = Rules(SingBoxConfigBuilder.Build(Options(CoreInbound.SystemProxy, SplitMode.Exclude, false)));
        // The folder is given as C:\Games without a trailing backslash, yet the emitted regex is
        // anchored at the start and ends with a separator. In Exclude mode that rule is not
        // inverted and routes the listed apps direct.
        var apps = exclude.Single(r => r!["process_path_regex"]?[0]?.GetValue<string>() == @"(?i)^C:\\Games\\");
        Assert.Null(apps!["invert"]);
        Assert.Equal("direct", apps["outbound"]!.GetValue<string>());

        var includeConfig = SingBoxConfigBuilder.Build(Options(CoreInbound.SystemProxy, SplitMode.Include, false));
        var include = Rules(includeConfig).Single(r => r!["process_path_regex"]?[0]?.GetValue<string>() == @"(?i)^C:\\Games\\");
        // Include mode reuses the same regex but inverts it, so every other process goes direct.
        // DNS then falls back to dns-local.
        Assert.True(include!["invert"]!.GetValue<bool>());
        Assert.Equal("dns-local", includeConfig["dns"]!["final"]!.GetValue<string>());

        var off = Rules(SingBoxConfigBuilder.Build(Options(CoreInbound.SystemProxy, SplitMode.Off, false)));
        // With split mode Off, no per-app rule is emitted at all.
        Assert.DoesNotContain(off, r => r!["process_path_regex"]?[0]?.GetValue<string>() == @"(?i)^C:\\Games\\");
    }

    [Fact]
    public void Tun_mode_adds_the_adapter_and_keeps_the_bridge_off_it_while_proxy_mode_listens_locally()
    {
        var tun = SingBoxConfigBuilder.Build(Options(CoreInbound.Tun, SplitMode.Off, false));
        var inbounds = tun["inbounds"]!.AsArray();
        // Tun mode emits the tun adapter first and a mixed inbound after it, and the adapter takes
        // the MTU from the options.
        Assert.Equal(["tun", "mixed"], inbounds.Select(i => i!["type"]!.GetValue<string>()));
        Assert.Equal(1400, inbounds[0]!["mtu"]!.GetValue<int>());
        // Rule 1 matches the bridge executable's exact path, anchored at both ends, so the
        // bridge's own traffic is singled out before the other rules.
        Assert.Equal(@"(?i)^C:\\GalraVio\\core\\xray\.exe$", Rules(tun)[1]!["process_path_regex"]![0]!.GetValue<string>());
        Assert.True(tun["route"]!["auto_detect_interface"]!.GetValue<bool>());

        var proxy = SingBoxConfigBuilder.Build(Options(CoreInbound.SystemProxy, SplitMode.Off, false));
        // Proxy mode emits only the two local inbounds on the proxy and probe ports, and it has no
        // auto_detect_interface.
        Assert.Equal([("proxy-in", 20002), ("probe-in", 20003)],
            proxy["inbounds"]!.AsArray().Select(i => (i!["tag"]!.GetValue<string>(), i["listen_port"]!.GetValue<int>())));
        Assert.Null(proxy["route"]!["auto_detect_interface"]);
        // In proxy mode rule 1 is a sniff action rather than the bridge rule.
        Assert.Equal("sniff", Rules(proxy)[1]!["action"]!.GetValue<string>());
    }

    [Fact]
    public void Rules_start_with_the_probe_and_end_with_rejects_then_the_ad_list()
    {
        var rules = Rules(SingBoxConfigBuilder.Build(Options(CoreInbound.SystemProxy, SplitMode.Exclude, true)));
        // Rule 0 sends anything arriving on probe-in to the proxy outbound, ahead of every split
        // rule.
        Assert.Equal("probe-in", rules[0]!["inbound"]!.GetValue<string>());
        Assert.Equal("proxy", rules[0]!["outbound"]!.GetValue<string>());
        var ads = rules[^1]!;
        Assert.Equal("reject", ads["action"]!.GetValue<string>());
        Assert.Equal(AdBlockList.Domains.Length, ads["domain_suffix"]!.AsArray().Count);
        // The rule just before the ad list matches port 443, per the test name one of the reject
        // rules.
        Assert.Equal(443, rules[^2]!["port"]!.GetValue<int>());

        var noAds = Rules(SingBoxConfigBuilder.Build(Options(CoreInbound.SystemProxy, SplitMode.Exclude, false)));
        // Turning ads off removes exactly one rule, the ad list at the end.
        Assert.Equal(rules.Count - 1, noAds.Count);
    }

    [Fact]
    public void Xray_config_bridges_socks_to_the_parsed_profile()
    {
        var key = VlessParser.Parse(Links.For("srv.example", 8443));
        var json = JsonNode.Parse(XrayConfigBuilder.BuildJson(key, "192.0.2.7", 20001, "u", "pw", null, "Ethernet"))!;

        var inbound = json["inbounds"]![0]!;
        Assert.Equal("socks", inbound["protocol"]!.GetValue<string>());
        Assert.Equal("127.0.0.1", inbound["listen"]!.GetValue<string>());
        Assert.Equal(20001, inbound["port"]!.GetValue<int>());
        // The socks inbound listens only on loopback and requires the given account.
        Assert.Equal("pw", inbound["settings"]!["accounts"]![0]!["pass"]!.GetValue<string>());

        var outbound = json["outbounds"]![0]!;
        var server = outbound["settings"]!["vnext"]![0]!;
        Assert.Equal("192.0.2.7", server["address"]!.GetValue<string>());
        Assert.Equal(8443, server["port"]!.GetValue<int>());
        Assert.Equal(Links.Uuid, server["users"]![0]!["id"]!.GetValue<string>());
        var stream = outbound["streamSettings"]!;
        Assert.Equal("xhttp", stream["network"]!.GetValue<string>());
        // TLS name, certificate pin, path and padding are copied from the parsed link.
        Assert.Equal("edge.example", stream["tlsSettings"]!["serverName"]!.GetValue<string>());
        Assert.Equal("AB12", stream["tlsSettings"]!["pinnedPeerCertSha256"]!.GetValue<string>());
        Assert.Equal("/xh", stream["xhttpSettings"]!["path"]!.GetValue<string>());
        Assert.Equal("100-1000", stream["xhttpSettings"]!["extra"]!["xPaddingBytes"]!.GetValue<string>());
        // The interface name passed in is set on the outbound socket.
        Assert.Equal("Ethernet", stream["sockopt"]!["interface"]!.GetValue<string>());
        // With these arguments the config has no error log entry.
        Assert.Null(json["log"]!["error"]);
    }
}
