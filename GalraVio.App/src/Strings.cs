/*
 * The texts the host shows itself (tray menu and tooltip, the tray hint, file dialogs). English
 * by default; the page pushes its own language's texts under the same keys (app.setHostStrings),
 * which are kept in the settings and win over the defaults.
 */
using System.Runtime.CompilerServices;
using GalraVio.App.Services;
using GalraVio.Core.Ipc;

namespace GalraVio.App;

internal sealed class Strings(IReadOnlyDictionary<string, string> overrides)
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["TrayOpen"] = "Open GalraVio VPN",
        ["TrayConnect"] = "Connect",
        ["TrayDisconnect"] = "Disconnect",
        ["TrayExit"] = "Exit",
        ["TrayHintTitle"] = "GalraVio VPN is still running",
        ["TrayHint"] = "The app keeps running in the notification area. Right-click the icon to exit.",
        ["ChooseExe"] = "Choose a program",
        ["ExeFilter"] = "Programs (*.exe)|*.exe",
        ["SaveLog"] = "Save the log",
        ["StateDisconnected"] = "disconnected",
        ["StateConnecting"] = "connecting",
        ["StateConnected"] = "connected",
        ["StateReconnecting"] = "reconnecting",
        ["StateDisconnecting"] = "disconnecting",
        ["StateError"] = "error",
    };

    public static Strings For(AppSettings settings) => new(settings.HostStrings ?? new Dictionary<string, string>());

    private string Get([CallerMemberName] string key = "") =>
        overrides.TryGetValue(key, out var text) ? text : English[key];

    public string TrayOpen => Get();
    public string TrayConnect => Get();
    public string TrayDisconnect => Get();
    public string TrayExit => Get();
    public string TrayHintTitle => Get();
    public string TrayHint => Get();
    public string ChooseExe => Get();
    public string ExeFilter => Get();
    public string SaveLog => Get();
    public string State(TunnelState state) => Get("State" + state);
}
