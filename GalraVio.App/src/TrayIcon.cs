/*
 * The notification-area icon: Open, Connect, Disconnect and Exit, each raised as an event for
 * AppHost (a double-click opens too), the tunnel state and country in the tooltip, and the
 * one-time balloon hint.
 */
using System.Drawing;
using System.Windows.Forms;
using GalraVio.App.Services;
using GalraVio.Core.Ipc;

namespace GalraVio.App;

internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _open, _connect, _disconnect, _exit;

    public event Action? OpenRequested;
    public event Action? ConnectRequested;
    public event Action? DisconnectRequested;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        _open = new ToolStripMenuItem("", null, (_, _) => OpenRequested?.Invoke());
        _connect = new ToolStripMenuItem("", null, (_, _) => ConnectRequested?.Invoke());
        _disconnect = new ToolStripMenuItem("", null, (_, _) => DisconnectRequested?.Invoke());
        _exit = new ToolStripMenuItem("", null, (_, _) => ExitRequested?.Invoke());
        var menu = new ContextMenuStrip();
        menu.Items.AddRange([_open, new ToolStripSeparator(), _connect, _disconnect, new ToolStripSeparator(), _exit]);
        _icon = new NotifyIcon { Icon = SystemIcons.Shield, Text = ProductName, ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    public void Update(TunnelState state, string? country, AppSettings settings)
    {
        var s = Strings.For(settings);
        (_open.Text, _connect.Text, _disconnect.Text, _exit.Text) = (s.TrayOpen, s.TrayConnect, s.TrayDisconnect, s.TrayExit);
        _connect.Enabled = state is TunnelState.Disconnected or TunnelState.Error;
        _disconnect.Enabled = !_connect.Enabled;
        var tip = $"{ProductName}: {s.State(state)}" + (string.IsNullOrEmpty(country) ? "" : $" ({country})");
        _icon.Text = tip.Length <= 127 ? tip : tip[..127];
    }

    public void ShowHint(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
