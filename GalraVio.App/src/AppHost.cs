/*
 * Builds the app's services and ties them to the main window's bridge and the tray icon. The
 * constructor creates the log, settings, API client and a tunnel: a LocalTunnel for per-user
 * installs, otherwise a ServiceClient, followed by the VPN controller and updater. Start must
 * follow construction: it creates the tray and window, subscribes to service events and relays
 * them as bridge events, marshalling each to the UI dispatcher through OnUi. Quit closes the
 * window and shuts down once; Dispose releases the tray, updater and tunnel, and the log last.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalraVio.App.Services;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;

namespace GalraVio.App;

/// Wires services ↔ window ↔ tray; owns the lifecycle.
internal sealed class AppHost : IDisposable
{
    public FileLog Log { get; }
    public SettingsStore Settings { get; }
    public ApiClient Api { get; }
    public ITunnel Tunnel { get; }
    /// <summary>
    /// Null for per-user installs, where the tunnel is a LocalTunnel.
    /// </summary>
    public ServiceClient? Service => Tunnel as ServiceClient;
    public VpnController Vpn { get; }
    public Updater Updater { get; }
    public AppsCatalog Apps { get; } = new();
    /// <summary>
    /// Assigned only in Start; any use before Start finds null.
    /// </summary>
    public MainWindow Window { get; private set; } = null!;

    TrayIcon _tray = null!;
    bool _quitting;
    public bool Quitting => _quitting;
    public bool UpdateFailedOnStart { get; init; }

    public AppHost()
    {
        Log = new FileLog(Path.Combine(UserDataDir, "logs", "app.log"), 512 * 1024);
        Settings = new SettingsStore();
        // Set before the first log line so the startup entries already follow the saved verbosity.
        Log.Verbose = Settings.Current.VerboseLog;
        Log.Warn("app", $"start {GalraVio.Core.OwConstants.Version} ({VersionCode}) {Environment.OSVersion.VersionString} install={InstallMode.Name}");
        Api = new ApiClient(Log);
        if (InstallMode.PerUser)
        {
            // Restores any system proxy still set at startup before the local tunnel is created.
            SystemProxy.Restore(Log);
            Tunnel = new LocalTunnel { Verbose = Settings.Current.VerboseLog };
        }
        else Tunnel = new ServiceClient(Log);
        Vpn = new VpnController(Api, Tunnel, Settings, Log);
        // Service is null in per-user mode, so the updater receives null there.
        Updater = new Updater(Log, Service);
    }

    public void Start(bool startHidden)
    {
        Autostart.Apply(Settings.Current.LaunchAtStartup);
        _tray = new TrayIcon();
        _tray.OpenRequested += ShowWindow;
        // Connect is forwarded to the window as an event rather than called on Vpn; with no bridge
        // the request is dropped.
        _tray.ConnectRequested += () => Window.Bridge?.Emit("tray.connect", null);
        // Runs on the thread pool and nobody awaits it, so failures are logged instead of thrown.
        _tray.DisconnectRequested += () => Task.Run(async () =>
        {
            try { await Vpn.DisconnectAsync(); }
            catch (Exception ex) { Log.Error("tray", "disconnect", ex); }
        });
        _tray.ExitRequested += Quit;
        Window = new MainWindow(this);

        Updater.StateChanged += _ => OnUi(() =>
        {
            Window.Bridge?.Emit("update.state", Bridge.UpdateStateJson(Updater.CurrentUpdate));
        });
        // Tunnel events may arrive on any thread; PushVpnState touches the tray and window, so it
        // is moved to the dispatcher.
        Tunnel.StatusChanged += _ => OnUi(PushVpnState);
        Tunnel.AvailabilityChanged += () => OnUi(PushVpnState);
        Api.SessionExpired += () => OnUi(() => Window.Bridge?.Emit("auth.expired", null));
        Vpn.KeyLost += code => OnUi(() => Window.Bridge?.Emit("vpn.keyLost",
            new JsonObject { ["code"] = code }));
        // JsonObject properties are wire-shape only — no typed
        // (de)serialization ⇒ nothing for the trimmer to warn about.
        if (Service is { } svc)
        {
            // Example: at Installing with the feature missing, Quit runs after 2.5 s; with the
            // feature present and CloseWindow false, the app keeps running. Quit marshals itself
            // to the UI thread, so the pool continuation is enough.
            svc.UpdateProgress += p =>
            {
                // When the service asks for it, or doesn't report the
                // updateStatus feature, quit shortly after the update starts.
                if (p.Stage == UpdateStage.Installing &&
                    (p.CloseWindow || !svc.Features.Contains(IpcFeatures.UpdateStatus)))
                    _ = Task.Delay(2500).ContinueWith(_ => Quit(),
                        TaskScheduler.Default);
            };
        }
        // Settings changes end in tray and window updates, so they are
        // handled on the dispatcher.
        Vpn.StartKeyWatch();
        Settings.Changed += (before, after) => OnUi(() => OnSettingsChanged(before, after));
        Window.Init(startHidden);
        // Initial push so the tray and window show the current status before any change event
        // arrives.
        PushVpnState();
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5)); // Bridge is live by then
            var u = await Updater.CheckAsync(CancellationToken.None);
            // A null result means no update, and nothing is emitted.
            if (u != null) OnUi(() => Window.Bridge?.Emit("update.available", Bridge.UpdateJson(u)));
        });
    }

    void OnSettingsChanged(AppSettings before, AppSettings after)
    {
        // Autostart is reapplied only when the flag changed; verbosity is reassigned on every
        // change.
        if (before.LaunchAtStartup != after.LaunchAtStartup)
            Autostart.Apply(after.LaunchAtStartup);
        Log.Verbose = after.VerboseLog;
        if (Tunnel is LocalTunnel lt) lt.Verbose = after.VerboseLog;
        PushVpnState();
    }

    void PushVpnState()
    {
        var st = Tunnel.Status;
        _tray.Update(st.State, st.Country, Settings.Current);
        Window.Bridge?.Emit("vpn.state", VpnStatusJson());
    }

    /// Tunnel status payload of the `vpn.state` push.
    public JsonObject VpnStatusJson()
    {
        var st = Tunnel.Status;
        // The error object is null when there is no ErrorCode; a missing message becomes an empty
        // string.
        return new JsonObject
        {
            ["service"] = Tunnel.Availability,
            ["state"] = st.State.ToString().ToLowerInvariant(),
            ["since"] = st.Since,
            ["fileId"] = st.FileId,
            ["country"] = st.Country,
            ["error"] = st.ErrorCode != null ? new JsonObject
            { ["code"] = st.ErrorCode, ["retriable"] = st.Retriable, ["message"] = st.ErrorMessage ?? "" } : null,
            ["rx"] = st.Rx,
            ["tx"] = st.Tx,
            ["rxRate"] = st.RxRate,
            ["txRate"] = st.TxRate,
            ["pingMs"] = st.PingMs,
            ["attempt"] = st.Attempt,
            ["splitDirty"] = Vpn.SplitDirty(st),
        };
    }

    public async Task LogoutAsync()
    {
        // A failed disconnect does not stop logout, but a failing Api.LogoutAsync propagates and
        // leaves the cache and selections untouched.
        try { await Vpn.DisconnectAsync(); }
        catch (Exception ex) { Log.Warn("auth", $"disconnect on logout: {ex.Message}"); }
        await Api.LogoutAsync();
        Vpn.ForgetCache();
        Settings.Update(s => s with
        {
            SelectedTelegramId = null,
            SelectedFileId = null,
            LastCountry = null
        });
        Log.Info("auth", "logged out");
    }

    public void ShowWindow() => OnUi(() => { Window.ShowAndActivate(); });

    public void HideWindow() => OnUi(() =>
    {
        Window.Hide();
        // The hint appears only on the first hide; the flag is saved so later hides skip it.
        if (!Settings.Current.TrayHintShown)
        {
            var s = Strings.For(Settings.Current);
            _tray.ShowHint(s.TrayHintTitle, s.TrayHint);
            Settings.Update(x => x with { TrayHintShown = true });
        }
    });

    public void Quit() => OnUi(() =>
    {
        // Runs on the dispatcher, so repeat calls, such as tray exit plus the update timer, return
        // here without a race.
        if (_quitting) return;
        _quitting = true;
        Window.Close();
        System.Windows.Application.Current.Shutdown();
    });

    static void OnUi(Action a)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // With no application or dispatcher, e.g. during shutdown, the action is silently dropped.
        if (d == null) return;
        // Runs inline on the UI thread, otherwise queues asynchronously; the caller never waits
        // for completion.
        if (d.CheckAccess()) a(); else d.BeginInvoke(a);
    }

    public void Dispose()
    {
        // The null check covers a host disposed before Start created the tray; the log is disposed
        // last so a tunnel dispose failure can still be logged.
        _tray?.Dispose();
        Updater.Dispose();
        try { Tunnel.Dispose(); }
        catch (Exception ex) { Log.Error("app", "tunnel dispose", ex); }
        Log.Dispose();
    }
}
