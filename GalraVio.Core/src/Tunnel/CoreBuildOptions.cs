/*
 * What one sing-box start needs: the chosen profile, the Xray bridge it forwards through, the
 * inbound mode and loopback ports, the split rules and the logging and ad-blocking switches.
 */
using GalraVio.Core.Vless;

namespace GalraVio.Core.Tunnel;

public sealed record CoreBuildOptions
{
    public required VlessConfig Key { get; init; }
    public required XrayBridgeOptions XrayBridge { get; init; }
    public CoreInbound Inbound { get; init; }
    public int ProxyPort { get; init; }
    public int ProbePort { get; init; }
    public int ControllerPort { get; init; }
    public string ControllerSecret { get; init; } = "";
    public SplitMode SplitMode { get; init; }
    public IReadOnlyList<AppMatch> Apps { get; init; } = [];
    public IReadOnlyList<string> SelfFolders { get; init; } = [];
    public bool BlockAds { get; init; }
    public bool Verbose { get; init; }
    public string LogPath { get; init; } = "";
    public int Mtu { get; init; }
}

/// <summary>The local Xray SOCKS bridge: its loopback port, credentials and executable.</summary>
public sealed record XrayBridgeOptions(int Port, string Username, string Password, string ExecutablePath);
