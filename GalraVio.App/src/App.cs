/*
 * Handles process startup: it can restore the system proxy and exit, relaunch itself unelevated,
 * or enforce a single running instance through a named mutex before building and starting the
 * AppHost. A second launch does not start a host; it sets a named auto-reset event that a
 * background thread in the first instance turns into ShowWindow calls. In per-user installs,
 * session end, process exit and unhandled AppDomain exceptions each restore the system proxy.
 * OnExit disposes the host before releasing the mutex.
 */
global using static GalraVio.Core.OwConstants;
using System.Windows;
using System.Windows.Threading;

using System.IO;
using System.Linq;
using System.Threading;
using GalraVio.App.Services;
using GalraVio.Core;
using GalraVio.Core.Logging;

namespace GalraVio.App;

/// Single-instance gate and startup mode switch (`--tray` starts hidden).
public partial class App : Application
{
    const string MutexName = @"Local\GalraVioVPN.App";
    const string ShowEventName = @"Local\GalraVioVPN.App.Show";
    Mutex? _mutex;
    EventWaitHandle? _showEvent;
    AppHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // `--reset-proxy [--force]`: restore the system proxy and exit. Without
        // `--force` this only happens when no instance is running, since a
        // running instance owns the proxy.
        if (e.Args.Any(a => a.Equals("--reset-proxy", StringComparison.OrdinalIgnoreCase)))
        {
            bool force = e.Args.Any(a => a.Equals("--force", StringComparison.OrdinalIgnoreCase));
            // The probe handle is only used to test existence and is disposed at once, so this
            // check itself takes no ownership.
            bool hostPresent = Mutex.TryOpenExisting(MutexName, out var probe);
            probe?.Dispose();
            if (force || !hostPresent)
                SystemProxy.Restore(null);
            base.Shutdown();
            return;
        }
        // Started elevated from a non-elevated shell: relaunch unelevated.
        if (Elevation.IsElevated() && !Elevation.IsShellElevated())
        {
            var exe = Environment.ProcessPath;
            if (exe != null && Elevation.RelaunchUnelevated(exe))
            {
                base.Shutdown();
                return;
            }
        }
        // The mutex is requested as initially owned and kept in a field for the process lifetime;
        // createdNew is false when another instance already holds the name.
        _mutex = new Mutex(true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            // Failure to open or set the event is ignored; the second instance exits either way.
            try { EventWaitHandle.OpenExisting(ShowEventName).Set(); }
            catch { }
            base.Shutdown();
            return;
        }
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        new Thread(() =>
        {
            // _host is still null until the host is assigned below, so a show signal arriving
            // earlier is consumed and dropped.
            while (_showEvent.WaitOne())
                _host?.ShowWindow();
        })
        { IsBackground = true, Name = "ShowSignal" }.Start();
        Directory.CreateDirectory(UserDataDir);
        DispatcherUnhandledException += (_, ex) =>
        {
            _host?.Log.Error("app", "unhandled", ex.Exception);
            // Marking the exception handled keeps the app running; before _host exists nothing is
            // logged.
            ex.Handled = true;
        };
        if (InstallMode.PerUser)
        {
            // Only the session-end handler passes the host log, since the host may still be alive
            // there.
            SessionEnding += (_, _) => SystemProxy.Restore(_host?.Log);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => SystemProxy.Restore(null);
            AppDomain.CurrentDomain.UnhandledException += (_, _) => SystemProxy.Restore(null);
        }
        bool startHidden = e.Args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
        _host = new AppHost
        {
            UpdateFailedOnStart = e.Args.Any(a => a.Equals("--update-failed", StringComparison.OrdinalIgnoreCase))
        };
        _host.Start(startHidden);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _host?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
