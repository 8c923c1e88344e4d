/*
 * The window: a WebView2 showing the bundled page (ui\index.html, served from a virtual host),
 * with the Bridge between the page's messages and the host. Closing it hides it to the tray when
 * the user chose so, and otherwise quits the program.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace GalraVio.App;

internal sealed partial class MainWindow : Window
{
    private const string PageHost = "app.galravio";
    private readonly AppHost _host;

    public MainWindow(AppHost host)
    {
        _host = host;
        InitializeComponent();
        Closing += OnClosing;
    }

    /// <summary>Null until WebView2 is ready.</summary>
    public Bridge? Bridge { get; private set; }

    public async void Init(bool startHidden)
    {
        // WPF attaches the content, and WebView2 then makes its own window, only on a first Show.
        ShowActivated = !startHidden;
        Show();
        if (startHidden) Hide();
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(UserDataDir, "WebView2"));
            await Web.EnsureCoreWebView2Async(environment);
            var web = Web.CoreWebView2;
            web.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "ui"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            var bridge = new Bridge(_host, web.PostWebMessageAsString);
            web.WebMessageReceived += (_, e) => _ = bridge.HandleAsync(e.TryGetWebMessageAsString());
            Bridge = bridge;
            web.Navigate($"https://{PageHost}/index.html");
        }
        catch (Exception ex)
        {
            _host.Log.Error("ui", "WebView2", ex);
        }
    }

    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_host.Quitting) return;
        e.Cancel = true;
        if (_host.Settings.Current.CloseToTray) _host.HideWindow();
        else Dispatcher.InvokeAsync(_host.Quit);
    }
}
