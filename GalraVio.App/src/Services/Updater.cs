/*
 * Finds a newer release in the manifest and installs it. It either asks the background service to
 * install it, or downloads, verifies and launches the installer inside a cmd wrapper that restarts
 * the app. Every path reports through one shared UpdateProgress value, which Publish swaps in and
 * announces through StateChanged. Service events, a followed setup process and the local wrapper
 * all feed that value. CheckAsync must run before InstallAsync, because InstallAsync works from
 * Available. A running wrapper is saved to a JSON file so that a restarted app keeps following it,
 * and the polling loops stop when Dispose cancels the lifetime token.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Updates;

namespace GalraVio.App.Services;

// Update check, download and install.
public sealed class Updater : IDisposable
{
    readonly FileLog              _log;
    readonly ServiceClient?       _service;
    readonly HttpClient           _http;
    /// <summary>
    /// Cancelled by Dispose; it ends the background observers started by FollowLegacyInstall and
    /// FollowLocalInstall.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Holds 0 or 1. InstallAsync sets it with a compare-exchange so that a second concurrent call
    /// returns InProgress instead of starting another install, and resets it in its finally block.
    /// </summary>
    int _installRequested;
    /// <summary>
    /// Set only while InstallAsync runs the local download path. It makes OnServiceUpdate ignore
    /// service reports and gates InstallAsync's catch filters.
    /// </summary>
    volatile bool _usingLocalInstaller;
    /// <summary>
    /// The shared state behind CurrentUpdate. It is read with Volatile and replaced only with
    /// Interlocked operations, so the observer loops can clear it only if nobody replaced it
    /// meanwhile.
    /// </summary>
    UpdateProgress? _currentUpdate;
    /// <summary>
    /// Non-null while a cmd wrapper is being followed. OnServiceUpdate uses it to keep service
    /// reports from overwriting the local install's state.
    /// </summary>
    LocalInstall? _localInstall;

    public UpdateInfo? Available { get; private set; }

    public UpdateProgress? CurrentUpdate => Volatile.Read(ref _currentUpdate);

    public event Action<UpdateProgress?>? StateChanged;

    static string LocalInstallPath => Path.Combine(OwConstants.UserDataDir, "update-install.json");

    public Updater(FileLog log, ServiceClient? service)
    {
        _log     = log;
        _service = service;
        // Per-user builds set UseProxy to false, so their requests bypass any configured proxy;
        // machine builds use the default proxy.
        _http    = new HttpClient(new SocketsHttpHandler { UseProxy = !InstallMode.PerUser })
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"GalraVioVPN-Windows/{OwConstants.Version}");
        // Sends Cache-Control: no-cache so that caches must revalidate instead of serving an old
        // manifest.
        _http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        // This runs before the service subscription below. A restored local install therefore sets
        // _localInstall first, and the initial service state then gets ignored instead of
        // replacing it.
        RestoreLocalInstall();

        if (service is not null)
        {
            service.UpdateStateChanged += OnServiceUpdate;
            // Seeds CurrentUpdate with whatever the service already reports, since the event only
            // fires on later changes.
            OnServiceUpdate(service.CurrentUpdate);
        }
    }

    /// <summary>
    /// True only when the service is reachable ("ok") and advertises the "update" feature.
    /// </summary>
    bool ServiceCanUpdate
    {
        get
        {
            var svc = _service;
            return svc is not null
                && svc.Availability == "ok"
                && svc.Features.Contains(IpcFeatures.Update);
        }
    }

    // === check ==============================================================

    public static Uri ManifestUrl()
        => UpdateSource.ManifestUrl(InstallMode.PerUser ? Registry.CurrentUser : Registry.LocalMachine);

    /// <summary>
    /// A non-success status or a release that is not newer clears Available. Any exception keeps
    /// the previous Available and returns it, so a transient failure does not hide an update that
    /// was already found.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        try
        {
            var url = ManifestUrl();
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Info("update", $"manifest {(int)resp.StatusCode}");
                return Available = null;
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            var m = UpdateManifest.Parse(json, url);
            if (m is null || m.VersionCode <= OwConstants.VersionCode) return Available = null;

            // Example: if the running code is 118 and MinSupportedCode is 120, the update is
            // mandatory even when the manifest's Mandatory flag is false.
            bool mandatory = m.Mandatory || OwConstants.VersionCode < m.MinSupportedCode;
            // This parses as PerUser ? UserExe : (Exe ?? Msi). Machine builds prefer the .exe and
            // fall back to the MSI.
            UpdateArtifact? artifact = InstallMode.PerUser ? m.UserExe : m.Exe ?? m.Msi;
            var u = artifact is null ? null : new UpdateInfo(
                m.VersionName, m.VersionCode, m.Notes, mandatory, artifact.Size, artifact,
                IsExe: InstallMode.PerUser || ReferenceEquals(m.Exe, artifact));
            Available = u;
            if (u is not null)
            {
                // Picks up a setup process for this version that is already running, so the UI
                // shows it as installing.
                ObserveMachineInstaller(u);
                _log.Info("update", $"available {u.Version} ({u.VersionCode}) mandatory={u.Mandatory}");
            }
            else
            {
                _log.Info("update", $"{m.VersionName} ({m.VersionCode}) has no installer for install={InstallMode.Name}");
            }
            return u;
        }
        catch (Exception e)
        {
            _log.Warn("update", "check failed: " + e.GetType().Name);
            return Available;
        }
    }

    // === install ============================================================

    public async Task<UpdateHow> InstallAsync(Action<long, long> progress, CancellationToken ct)
    {
        // An active Downloading or Installing state, or another call holding the flag, returns
        // InProgress without side effects.
        if (IsActive(CurrentUpdate) || Interlocked.CompareExchange(ref _installRequested, 1, 0) != 0)
            return UpdateHow.InProgress;
        try
        {
            // This exception propagates: at this point _usingLocalInstaller is still false, so
            // neither catch filter matches. The finally block still resets the flag.
            var u = Available ?? throw new BridgeException("INTERNAL", "no update", 0);

            // Machine builds hand an .exe to the service.
            if (!InstallMode.PerUser && u.IsExe && ServiceCanUpdate)
                return await InstallViaServiceAsync(_service!, u, progress, ct);
            // True when an update is already active or a matching setup process is running and now
            // being followed.
            if (ObserveMachineInstaller(u))
                return UpdateHow.InProgress;

            _usingLocalInstaller = true;
            // Publishes Downloading with Total taken from the manifest before the first byte
            // arrives, so the UI switches state immediately.
            Publish(new UpdateProgress { Stage = UpdateStage.Downloading, VersionCode = u.VersionCode, Total = u.Size });
            await InstallViaInstallerAsync(u,
                (got, total) =>
                {
                    Publish(new UpdateProgress
                    {
                        Stage = UpdateStage.Downloading, VersionCode = u.VersionCode,
                        Received = got, Total = total,
                    });
                    progress(got, total);
                }, ct);
            return UpdateHow.Installer;
        }
        catch (BridgeException e) when (e.Code == "SERVICE_UNAVAILABLE" &&
                                        !_usingLocalInstaller &&
                                        IsActive(CurrentUpdate))
        {
            // The service went away while an update is already under way.
            return UpdateHow.InProgress;
        }
        catch (Exception e) when (_usingLocalInstaller &&
                                  CurrentUpdate is { Stage: UpdateStage.Downloading } failed)
        {
            Publish(failed with
            {
                Stage = UpdateStage.Failed,
                Error = e is BridgeException { Code: "NETWORK" } ? "NETWORK" : "INSTALL_FAILED",
            });
            throw;
        }
        finally
        {
            _usingLocalInstaller = false;
            Volatile.Write(ref _installRequested, 0);
        }
    }

    async Task<UpdateHow> InstallViaServiceAsync(
        ServiceClient service, UpdateInfo u, Action<long, long> progress, CancellationToken ct)
    {
        // Asynchronous continuations keep InstallAsync's continuation from running inline on the
        // thread that raises the service events.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Downloading forwards progress. Installing or Completed completes the wait, since the
        // service now owns the install. Failed completes it with the mapped error.
        void OnState(UpdateProgress? p)
        {
            if (p is null) return;
            switch (p.Stage)
            {
                case UpdateStage.Downloading: progress(p.Received, p.Total); break;
                case UpdateStage.Installing:
                case UpdateStage.Completed: done.TrySetResult(); break;
                case UpdateStage.Failed: done.TrySetException(FailedUpdate(p.Error)); break;
            }
        }
        // Losing the service fails the wait unless the shared state is already Installing; in that
        // case the wait continues.
        void OnAvail()
        {
            if (service.Availability != "ok")
            {
                if (CurrentUpdate?.Stage != UpdateStage.Installing)
                    done.TrySetException(new BridgeException("SERVICE_UNAVAILABLE", "service went away", 0));
            }
        }

        // The handlers are attached before the request is sent so that no state change between the
        // call and the subscription is missed.
        service.UpdateStateChanged += OnState;
        service.AvailabilityChanged += OnAvail;
        try
        {
            _log.Warn("update", "asking service to install the update");
            var ack = await service.CallAsync(new IpcRequest { Cmd = IpcCommands.UpdateInstall });
            if (!ack.Ok)
            {
                // On BUSY, an older service without "updateStatus" cannot report progress, so a
                // running setup process is followed instead. If anything is then active, the
                // result is InProgress rather than an error.
                if (ack.Error == "BUSY")
                {
                    if (!service.Features.Contains(IpcFeatures.UpdateStatus) &&
                        !IsActive(CurrentUpdate))
                        FollowLegacyInstall(u);
                    if (IsActive(CurrentUpdate))
                        return UpdateHow.InProgress;
                }
                throw FailedUpdate(ack.Update?.Error ?? ack.Error);
            }
            // Feeds a state carried in the reply through the same handler, so a stage already
            // reached can end or advance the wait without a later event.
            if (IsActive(ack.Update)) OnState(ack.Update);

            // Cancellation stops only this wait; the install request has already been accepted by
            // the service.
            await done.Task.WaitAsync(ct);
            _log.Warn("update", "service is installing the update");
            return UpdateHow.Service;
        }
        finally
        {
            service.UpdateStateChanged -= OnState;
            service.AvailabilityChanged -= OnAvail;
        }
    }

    /// <summary>
    /// Only "NETWORK" keeps its own code; every other error, including null, becomes UPDATE_FAILED
    /// with "failed" as the default message.
    /// </summary>
    static BridgeException FailedUpdate(string? error)
        => new(error == "NETWORK" ? "NETWORK" : "UPDATE_FAILED", error ?? "failed", 0);

    /// <summary>
    /// NotNullWhen lets callers use the argument without a null check after a true result.
    /// </summary>
    static bool IsActive([NotNullWhen(true)] UpdateProgress? update)
        => update?.Stage is UpdateStage.Downloading or UpdateStage.Installing;

    void Publish(UpdateProgress? update)
    {
        // Exchange returns the previous reference, so the event fires only when a different object
        // (or null) replaces it. Publishing the same instance twice raises nothing.
        if (Interlocked.Exchange(ref _currentUpdate, update) != update)
            StateChanged?.Invoke(update);
    }

    void OnServiceUpdate(UpdateProgress? update)
    {
        // While a local installer or wrapper is in use, the service's view is ignored entirely.
        if (_usingLocalInstaller || Volatile.Read(ref _localInstall) is not null) return;
        // Drops stale service states. Example: with the running code at 120, a report for 119 is
        // dropped; Completed for 120 is dropped as the leftover of the install that produced this
        // build; Installing for 120 is kept. A code of 0 fails the pattern and passes through.
        if (update?.VersionCode is > 0 and var code &&
            (code < OwConstants.VersionCode ||
             (code == OwConstants.VersionCode && !IsActive(update))))
            update = null;
        Publish(update);
    }

    bool ObserveMachineInstaller(UpdateInfo update)
    {
        if (IsActive(CurrentUpdate)) return true;
        // Per-user builds and services that report "updateStatus" themselves never need process
        // probing.
        if (InstallMode.PerUser || (_service is { Availability: "ok" } &&
                                    _service.Features.Contains(IpcFeatures.UpdateStatus)))
            return false;
        if (!LegacyInstallerRunning(update.VersionCode)) return false;
        FollowLegacyInstall(update);
        return true;
    }

    /// <summary>
    /// Installing is shown with Received equal to Total, since the download is already complete.
    /// </summary>
    void FollowLegacyInstall(UpdateInfo update)
    {
        var installing = new UpdateProgress
        {
            Stage       = UpdateStage.Installing,
            VersionCode = update.VersionCode,
            Received    = update.Size,
            Total       = update.Size,
        };
        Publish(installing);
        _ = ObserveLegacyInstallAsync(installing, _lifetime.Token);
    }

    /// <summary>
    /// Polls every 1.5 s while its own state object is still current, so any newer Publish ends the
    /// loop. Example: if setup is seen at 3 s and gone at 30 s, the state is cleared at about 30 s;
    /// if it is never seen, the state is cleared after 90 s.
    /// </summary>
    async Task ObserveLegacyInstallAsync(UpdateProgress installing, CancellationToken ct)
    {
        long started = Stopwatch.GetTimestamp();
        bool observed = LegacyInstallerRunning(installing.VersionCode);
        try
        {
            while (ReferenceEquals(CurrentUpdate, installing))
            {
                bool running = LegacyInstallerRunning(installing.VersionCode);
                observed |= running;
                if (!running)
                {
                    // A just-launched installer can appear one probe late;
                    // give up after 90s if it never shows.
                    if (observed || Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(90))
                    {
                        // Clears the state only if it still holds this object, so a state
                        // published meanwhile is not wiped.
                        if (Interlocked.CompareExchange(ref _currentUpdate, null, installing) ==
                            installing)
                            StateChanged?.Invoke(null);
                        return;
                    }
                }
                await Task.Delay(1500, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    static bool LegacyInstallerRunning(int versionCode)
    {
        try
        {
            // Every returned Process holds a handle, so each one is disposed and only the count is
            // kept.
            var processes = Process.GetProcessesByName($"GalraVioVPN-{versionCode}-setup");
            foreach (var process in processes)
                process.Dispose();
            return processes.Length > 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    void RestoreLocalInstall()
    {
        try
        {
            if (!File.Exists(LocalInstallPath)) return;
            var run = JsonSerializer.Deserialize<LocalInstall>(File.ReadAllText(LocalInstallPath));
            // A record for an older version is stale; one for the running version whose wrapper
            // has exited has finished. Both are deleted. A newer version is followed even if its
            // wrapper is gone; the observer then reports Failed because the running executable's
            // version differs.
            if (run is null || run.VersionCode < OwConstants.VersionCode ||
                (run.VersionCode == OwConstants.VersionCode && !WrapperRunning(run)))
            {
                File.Delete(LocalInstallPath);
                return;
            }
            FollowLocalInstall(run);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.Warn("update", "cannot read installer state: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// The wrapper's Id and StartTime must be read here, before the caller disposes the Process.
    /// </summary>
    void RecordLocalInstall(Process wrapper, UpdateInfo update)
    {
        var run = new LocalInstall(
            wrapper.Id, wrapper.StartTime.ToUniversalTime().Ticks, update.Version,
            update.VersionCode, update.Size);
        try
        {
            // Writing to a temporary file and then moving it over the target replaces the record
            // whole, so a reader never sees half-written JSON.
            var tmp = LocalInstallPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(run));
            File.Move(tmp, LocalInstallPath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("update", "cannot save installer state: " + e.GetType().Name);
        }
        // Following continues even when saving failed; only a restart would then lose track of the
        // wrapper.
        FollowLocalInstall(run);
    }

    void FollowLocalInstall(LocalInstall run)
    {
        Volatile.Write(ref _localInstall, run);
        Publish(new UpdateProgress
        {
            Stage = UpdateStage.Installing, VersionCode = run.VersionCode,
            Received = run.Size, Total = run.Size,
        });
        _ = ObserveLocalInstallAsync(run, _lifetime.Token);
    }

    async Task ObserveLocalInstallAsync(LocalInstall run, CancellationToken ct)
    {
        try
        {
            // A cancellation during the delay throws at once. The explicit check after the loop
            // covers a cancellation that lands when the wrapper has just exited, so a disposed
            // updater neither deletes the record nor publishes.
            while (WrapperRunning(run))
                await Task.Delay(1500, ct);
            ct.ThrowIfCancellationRequested();

            try { File.Delete(LocalInstallPath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.Warn("update", "cannot clear installer state: " + e.GetType().Name);
            }
            Volatile.Write(ref _localInstall, null);
            // Success means the running executable's ProductVersion equals the recorded version
            // string exactly.
            bool success = InstalledVersionMatches(run.Version);
            Publish(new UpdateProgress
            {
                Stage = success ? UpdateStage.Completed : UpdateStage.Failed,
                VersionCode = run.VersionCode,
                Error = success ? null : "INSTALL_FAILED",
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    static bool InstalledVersionMatches(string version)
    {
        try
        {
            var path = Environment.ProcessPath;
            return path is not null && FileVersionInfo.GetVersionInfo(path).ProductVersion == version;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return false;
        }
    }

    static bool WrapperRunning(LocalInstall run)
    {
        try
        {
            // The PID may have been reused; match the name and start time too.
            using var process = Process.GetProcessById(run.Pid);
            // A PID counts as the wrapper only if the process is alive, named cmd and started at
            // the same UTC tick count that was recorded.
            return !process.HasExited &&
                   process.ProcessName.Equals("cmd", StringComparison.OrdinalIgnoreCase) &&
                   process.StartTime.ToUniversalTime().Ticks == run.StartedAt;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_service is not null) _service.UpdateStateChanged -= OnServiceUpdate;
        // Cancelling the lifetime token ends both observer loops; their cancellation exceptions
        // are swallowed by their catch filters.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _http.Dispose();
    }

    // === local installer: cmd wrapper that replaces this process ============

    async Task InstallViaInstallerAsync(UpdateInfo u, Action<long, long> progress, CancellationToken ct)
    {
        var artifact = u.Artifact!;
        var dir = Path.Combine(Path.GetTempPath(), "GalraVioVPN-update");
        Directory.CreateDirectory(dir);
        // The file name carries the version code and an extension matching the artifact type. A
        // rerun overwrites an earlier download.
        var file = Path.Combine(dir, $"GalraVioVPN-{u.VersionCode}.{(u.IsExe ? "exe" : "msi")}");

        // ResponseHeadersRead streams the body instead of buffering it all first.
        using (var resp = await _http.GetAsync(artifact.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!resp.IsSuccessStatusCode)
                throw new BridgeException("NETWORK", $"download {(int)resp.StatusCode}", 0);

            // Falls back to the manifest size when the server sends no Content-Length.
            long total = resp.Content.Headers.ContentLength ?? artifact.Size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using (var dst = File.Create(file))
            {
                var buf = new byte[81920];
                long got = 0, lastReport = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    got += n;
                    // Stops as soon as the stream exceeds the manifest size, before the extra
                    // bytes are written.
                    if (got > artifact.Size) throw new BridgeException("INTERNAL", "update is larger than expected", 0);
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    // Reports only after more than 256 KiB since the last report; the call after
                    // the loop always reports the final count.
                    if (got - lastReport > 256 * 1024) { lastReport = got; progress(got, total); }
                }
                progress(got, total);
            }
        }

        await using (var src = File.OpenRead(file))
        {
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(src, ct)).ToLowerInvariant();
            // Requires both the lowercase hex SHA-256 and the exact length, so a download that
            // ended short is rejected as well.
            if (actual != artifact.Sha256 || src.Length != artifact.Size)
            {
                // Closes the stream first, since Windows will not delete a file that is still
                // open.
                src.Close();
                File.Delete(file);
                throw new BridgeException("INTERNAL", "update checksum mismatch", 0);
            }
        }
        if (u.IsExe)
        {
            // A null reason means the package passed. MSI files skip this step and rely on the
            // checksum alone.
            var reason = InstallerCheck.Verify(file, InstallMode.BundleName, u.Version, u.VersionCode);
            if (reason is not null)
            {
                File.Delete(file);
                throw new BridgeException("INTERNAL", "update package rejected: " + reason, 0);
            }
        }

        _log.Warn("update", $"starting installer {u.Version} ({InstallMode.Name})");

        // Wait briefly so this process can exit, install, then restart the app.
        var me = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GalraVio.exe");
        var install = u.IsExe
            ? $"start \"\" /wait \"{file}\" /passive /norestart"
            : $"start \"\" /wait msiexec.exe /i \"{file}\" /passive /norestart";
        // ping -n 3 waits about two seconds so this process can exit. start /wait runs the
        // installer to completion, then the app is relaunched. The & operator runs each step
        // regardless of the previous exit code.
        var cmd = $"ping -n 3 127.0.0.1 >nul & {install} & start \"\" \"{me}\"";

        var wrapper = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmd)
        {
            UseShellExecute = false,
            CreateNoWindow  = true,
        }) ?? throw new BridgeException("UPDATE_FAILED", "installer did not start", 0);

        // RecordLocalInstall publishes Installing, which moves the state past Downloading; from
        // here on, InstallAsync's failure filter no longer applies.
        using (wrapper)
            RecordLocalInstall(wrapper, u);
    }

    /// <summary>
    /// StartedAt holds UTC ticks of the wrapper's start time, which WrapperRunning compares to
    /// detect PID reuse.
    /// </summary>
    sealed record LocalInstall(int Pid, long StartedAt, string Version, int VersionCode, long Size);
}
