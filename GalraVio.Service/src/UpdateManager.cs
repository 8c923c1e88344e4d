/*
 * Runs at most one update at a time in the service. Start claims the busy flag under the lock and
 * hands off to a background task. That task fetches the manifest, streams the installer to a
 * per-version file while hashing it, verifies it, writes a relaunch marker, closes the client
 * windows and runs the installer silently. Every stage goes through Report, which stamps a rising
 * revision, keeps the latest copy for Snapshot and raises Progress; Fail also starts a cooldown.
 * The marker records session, SID, target code, time and requesting pid, so the window can be
 * reopened after the installer exits, even across a service restart.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Updates;

namespace GalraVio.Service;

/// <summary>
/// <c>updateInstall</c>: fetch the update manifest, download and verify the
/// installer, then run it with /quiet /norestart. A marker in the locked-down update
/// folder lets the window be reopened once the installer has finished.
/// </summary>
internal sealed class UpdateManager(FileLog log)
{
    /// <summary>
    /// Compared with the gap between TickCount64 readings: a failure at tick 100000 makes Start
    /// refuse until tick 130000.
    /// </summary>
    private static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Applies only when ignoreAge is false, which is the ResumeAfterRestart path with no installer
    /// left running.
    /// </summary>
    private static readonly TimeSpan RelaunchWindow = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan WindowsCloseWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used for both writing and reading the marker, so property names stay camelCase (sessionId,
    /// sid, code, at, pid) in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions MarkerJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Guards _busy, _lastFailTicks and _progress. Report and Fail take it again while it is
    /// already held, which Monitor allows.
    /// </summary>
    private readonly object _gate = new();
    private readonly FileLog _log = log;
    /// <summary>
    /// Set by Start or ResumeAfterRestart, and cleared only in the finally blocks of their
    /// background tasks.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null until the first failure and never reset, so the cooldown always runs from the most
    /// recent failure.
    /// </summary>
    private long? _lastFailTicks;

    /// <summary>Latest stage for late joiners.</summary>
    private UpdateProgress _progress;
    /// <summary>
    /// Raised while _gate is held, so handlers run under the lock and should return quickly. Their
    /// exceptions are logged and swallowed.
    /// </summary>
    public event Action<UpdateProgress>? Progress;

    public static string UpdateDir => Path.Combine(OwConstants.ServiceDataDir, "update");
    private static string MarkerPath => Path.Combine(UpdateDir, "relaunch.json");
    /// <summary>
    /// One file per version code: code 412 gives GalraVioVPN-412-setup.exe. FindRunningInstaller
    /// derives the process name from this same path.
    /// </summary>
    private static string InstallerPath(int code) => Path.Combine(UpdateDir, $"GalraVioVPN-{code}-setup.exe");
    private static string InstallerLog(int code) => Path.Combine(UpdateDir, $"install-{code}.log");

    /// <summary>
    /// The stored copy always has CloseWindow false.
    /// </summary>
    public UpdateProgress Snapshot { get { lock (_gate) return _progress; } }

    /// <returns>null when accepted, else the error code.</returns>
    public string? Start(uint sessionId, string userSid, uint pid, out UpdateProgress update)
    {
        // update is filled before the checks, so a rejected caller still gets the latest stage.
        // The cooldown is checked before the busy flag.
        lock (_gate)
        {
            update = _progress;
            if (_lastFailTicks is { } t && Environment.TickCount64 - t < Cooldown.TotalMilliseconds)
                return "UPDATE_COOLDOWN";
            if (_busy)
                return "BUSY";

            // Taking the flag and publishing Downloading in one lock means a concurrent caller
            // sees BUSY together with the new stage.
            _busy = true;
            Report(new UpdateProgress { Stage = UpdateStage.Downloading });
            update = _progress;
        }
        // The task is discarded. RunAsync catches its own exceptions, and its finally block clears
        // _busy.
        _ = Task.Run(() => RunAsync(sessionId, userSid, pid));
        return null;
    }

    private void Report(UpdateProgress progress)
    {
        lock (_gate)
        {
            // Monotonic per publish. A reader resyncing a snapshot cannot see older
            // material that snapshot had not caught up to yet. Stopwatch rather than
            // wall clock: the latter can step backwards across a DST/NTP correction.
            progress = progress with { Revision = Math.Max(Stopwatch.GetTimestamp(), (_progress?.Revision ?? 0) + 1) };
            // Live listeners receive CloseWindow as sent, but the stored snapshot drops it, so
            // late joiners never get a close instruction. For the revision: if the previous
            // revision is 1000 and the timestamp reads 900, the new revision is 1001.
            _progress = progress with { CloseWindow = false };
            try { Progress?.Invoke(progress); } catch (Exception ex) { _log.Error("update", "progress listener", ex); }
        }
    }

    /// <summary>
    /// The detail goes only to the log. The published Failed stage carries just the version code
    /// and error code.
    /// </summary>
    private void Fail(int code, string error, string detail)
    {
        _log.Warn("update", $"failed {error}: {detail}");
        lock (_gate)
        {
            _lastFailTicks = Environment.TickCount64;
            Report(new UpdateProgress { Stage = UpdateStage.Failed, VersionCode = code, Error = error });
        }
    }

    // -------------------------------------------------------------------------
    // Happy path
    // -------------------------------------------------------------------------

    private async Task RunAsync(uint sessionId, string userSid, uint pid)
    {
        // Stays 0 until a manifest is accepted, and the catch block uses it to decide whether to
        // try a marker relaunch.
        var code = 0;
        try
        {
            // Nothing is fetched or written unless the folder passes EnsureUpdateDir.
            if (!SecureDirs.EnsureUpdateDir(UpdateDir, _log))
            {
                Fail(0, "UNSAFE_DIR", UpdateDir);
                return;
            }

            var manifestUrl = ManifestUrl();
            // ConnectTimeout limits each connection attempt. Overall limits come from per-request
            // tokens: 30 s for the manifest, 30 min for the installer.
            using var http = new HttpClient(new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(15),
            })
            {
                // Whole-download ceiling instead of HttpClient.Timeout, which caps the
                // response BODY read too and would kill a large installer mid-transfer.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("GalraVioVPN-Windows-Service/" + OwConstants.Version);
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };

            UpdateManifest? manifest;
            // One 30-second token covers both the manifest headers and the body read.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            using (var resp = await http.GetAsync(manifestUrl, cts.Token).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    Fail(0, "NETWORK", $"manifest {(int)resp.StatusCode}");
                    return;
                }
                var json = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                // Length counts UTF-16 characters and is checked after the whole body has been
                // read. The limit is 65536 characters.
                if (json.Length > 64 * 1024) { Fail(0, "BAD_PACKAGE", "manifest too large"); return; }
                manifest = UpdateManifest.Parse(json, manifestUrl);
            }

            // A manifest without an exe, or one whose code is not above the running build (412
            // against 412, for example), is reported as a NO_UPDATE failure and starts the
            // cooldown.
            if (manifest is null || manifest.Exe is null || manifest.VersionCode <= OwConstants.VersionCode)
            {
                Fail(manifest?.VersionCode ?? 0, "NO_UPDATE",
                    manifest is null ? "no manifest" : $"code {manifest.VersionCode}, exe={manifest.Exe is not null}");
                return;
            }
            code = manifest.VersionCode;
            _log.Warn("update", $"installing {manifest.VersionName} ({code}) for session {sessionId}");

            // Only our own installers, not the whole folder.
            foreach (var stale in Directory.EnumerateFiles(UpdateDir, "*.exe"))
                TryDelete(stale);

            // Any earlier *.exe has been deleted above, which lets the FileMode.CreateNew in
            // DownloadAsync open a fresh file for this code.
            var file = InstallerPath(code);
            // Null means the size and SHA-256 both matched. Otherwise the pair becomes the Fail
            // arguments, and the partial file is removed first.
            var downloadError = await DownloadAsync(http, manifest.Exe, file, code).ConfigureAwait(false);
            if (downloadError is not null)
            {
                TryDelete(file);
                Fail(code, downloadError.Value.Error, downloadError.Value.Detail);
                return;
            }

            // Read handle that denies writers until the installer has opened it: nothing can
            // swap the bytes between the hash check and the process start (TOCTOU).
            using var hold = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A non-null result is the rejection reason. The product name, version name and code
            // are checked against the file.
            var bad = InstallerCheck.Verify(file, OwConstants.ProductName, manifest.VersionName, code);
            if (bad is not null)
            {
                // The hold handle must be closed first, because its share mode does not allow
                // deletion and the delete would fail.
                hold.Dispose();
                TryDelete(file);
                Fail(code, "BAD_PACKAGE", bad);
                return;
            }

            // Writing the marker before Installing and before any window is closed means every
            // later outcome can reopen the window from it.
            WriteMarker(sessionId, userSid, code, pid);
            // CloseWindow reaches live listeners only. Received equals Total here because the size
            // check has already passed.
            Report(new UpdateProgress
            {
                Stage = UpdateStage.Installing, VersionCode = code,
                Received = manifest.Exe.Size, Total = manifest.Exe.Size, CloseWindow = true,
            });

            // Close ours before the installer needs to replace GalraVio.exe.
            await CloseOurWindowsAsync().ConfigureAwait(false);

            // /norestart leaves the relaunch of the window to us.
            var psi = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = UpdateDir,
            };
            // ArgumentList quotes each entry by itself, so a log path containing spaces stays a
            // single argument.
            foreach (var a in new[] { "/quiet", "/norestart", "/log", InstallerLog(code) })
                psi.ArgumentList.Add(a);

            // A null from Process.Start becomes an exception, which the catch below turns into
            // INSTALL_FAILED plus a marker relaunch.
            using var installer = Process.Start(psi) ?? throw new InvalidOperationException("installer did not start");
            _log.Info("update", $"installer pid={installer.Id}");
            // The hold handle stays open until RunAsync returns, which is after the installer has
            // exited.
            await ObserveInstallerAsync(installer, code).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Fail(code, "INSTALL_FAILED", ex.Message);
            _log.Error("update", "run", ex);
            // Only once a code is known can a marker exist. RelaunchFromMarker does nothing if the
            // marker was never written.
            if (code != 0) RelaunchFromMarker(_log, ignoreAge: true, failed: true);
        }
        finally
        {
            // Runs on every path, including the early returns after Fail.
            lock (_gate) _busy = false;
        }
    }

    /// <summary>
    /// After a service restart during an update: follows an installer that is still
    /// running, or relaunches the window when none is running any more.
    /// </summary>
    public void ResumeAfterRestart()
    {
        // Without a valid marker there is no update to resume.
        var marker = ReadMarker(_log);
        if (marker is null) return;

        var installer = FindRunningInstaller(marker);
        if (installer is null)
        {
            // The marker is deleted before relaunching so a later restart cannot reopen the window
            // again. Relaunch runs on the pool because it may wait 30 s. Markers older than
            // RelaunchWindow are dropped here without a relaunch.
            TryDelete(MarkerPath);
            _ = Task.Run(() => Relaunch(_log, marker));
            return;
        }

        lock (_gate)
        {
            // No cooldown check here. Setting the flag makes Start answer BUSY while the installer
            // is being followed.
            _busy = true;
            Report(new UpdateProgress { Stage = UpdateStage.Installing, VersionCode = marker.Code });
        }
        _log.Info("update", $"resuming installer pid={installer.Id} (code {marker.Code})");
        _ = Task.Run(async () =>
        {
            // The Process that FindRunningInstaller left undisposed is owned and disposed here.
            using (installer)
            {
                try
                {
                    await ObserveInstallerAsync(installer, marker.Code).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Fail(marker.Code, "INSTALL_FAILED", ex.Message);
                    RelaunchFromMarker(_log, ignoreAge: true, failed: true);
                }
                finally { lock (_gate) _busy = false; }
            }
        });
    }

    private async Task ObserveInstallerAsync(Process installer, int code)
    {
        await installer.WaitForExitAsync().ConfigureAwait(false);
        // ExitCode can be read only after the wait above has completed.
        var exit = installer.ExitCode;

        // Success needs a good exit code and a service build that has reached the new code.
        var ok = (exit == 0 || exit == 3010) && OwConstants.VersionCode >= code;
        // For example, exit 3010 with the service already at or above the target gives Completed, while
        // exit 0 with the service still on an older code gives Failed.
        if (ok) Report(new UpdateProgress { Stage = UpdateStage.Completed, VersionCode = code });
        else Fail(code, "INSTALL_FAILED", $"exit {exit}, service code {OwConstants.VersionCode}, see {Path.GetFileName(InstallerLog(code))}");
        // Runs on both outcomes; the marker was written before the installer started.
        RelaunchFromMarker(_log, ignoreAge: true, failed: !ok);
    }

    private static Process? FindRunningInstaller(Marker marker)
    {
        var expected = InstallerPath(marker.Code);
        Process? hit = null;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected)))
        {
            try
            {
                // A match needs the expected image path (compared ignoring case), a start time at
                // or after the marker's Unix-second timestamp, and a live process. Only the first
                // match is kept.
                if (hit is null &&
                    SamePath(UserSession.ImagePath(p.Id), expected) &&
                    new DateTimeOffset(p.StartTime).ToUnixTimeSeconds() >= marker.At && !p.HasExited)
                { hit = p; continue; }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            // Reached for non-matches and for processes whose details could not be read. The match
            // skips this line and is returned undisposed.
            p.Dispose();
        }
        return hit;
    }

    // -------------------------------------------------------------------------
    // Download
    // -------------------------------------------------------------------------

    private async Task<(string Error, string Detail)?> DownloadAsync(HttpClient http, UpdateArtifact a, string file, int code)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            // ResponseHeadersRead lets the body be streamed to disk instead of being buffered
            // whole in memory.
            using var resp = await http.GetAsync(a.Url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return ("NETWORK", $"download {(int)resp.StatusCode}");
            // Checked only when Content-Length is present. Otherwise the running byte count below
            // enforces the size.
            if (resp.Content.Headers.ContentLength is { } len && len != a.Size)
                return ("CHECKSUM", $"length {len} != {a.Size}");

            await using var incoming = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var outgoing = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[80 * 1024];
                long total = 0, notified = 0;
                // The first Downloading report carries Total with Received at its default, so the
                // client can show an empty bar.
                Report(new UpdateProgress { Stage = UpdateStage.Downloading, VersionCode = code, Total = a.Size });
                while (await incoming.ReadAsync(buffer, cts.Token).ConfigureAwait(false) is > 0 and var read)
                {
                    total += read;
                    // Stops as soon as the body grows past the declared size, before the extra
                    // chunk is hashed or written.
                    if (total > a.Size) return ("CHECKSUM", "too long");
                    hash.AppendData(buffer, 0, read);
                    await outgoing.WriteAsync(buffer.AsMemory(0, read), cts.Token).ConfigureAwait(false);
                    // Reports once more than 512 KiB has arrived since the last report. With full
                    // 80 KiB reads that is every seventh read (573440 > 524288).
                    if (total - notified > 512 * 1024)
                    {
                        notified = total;
                        Report(new UpdateProgress { Stage = UpdateStage.Downloading, VersionCode = code, Received = total, Total = a.Size });
                    }
                }
                // Catches a body that ends early when no Content-Length was sent.
                if (total != a.Size) return ("CHECKSUM", $"size {total} != {a.Size}");
            }
            // The computed digest is lowercased before an exact comparison, so only a lowercase
            // hex Sha256 in the manifest can match.
            if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != a.Sha256)
                return ("CHECKSUM", "sha256 mismatch");
            Report(new UpdateProgress { Stage = UpdateStage.Downloading, VersionCode = code, Received = a.Size, Total = a.Size });
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // Timeouts from the 30-minute token arrive as OperationCanceledException, and disk
            // errors as IOException; both are reported as NETWORK.
            return ("NETWORK", $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------------
    // Manifest / paths
    // -------------------------------------------------------------------------

    public static Uri ManifestUrl() => UpdateSource.ManifestUrl(Microsoft.Win32.Registry.LocalMachine);

    // -------------------------------------------------------------------------
    // Relaunch across the service restart
    // -------------------------------------------------------------------------

    /// <summary>In the locked-down update folder, not AppData.</summary>
    private sealed record Marker(uint SessionId, string Sid, int Code, long At, uint Pid);

    private static void WriteMarker(uint sessionId, string sid, int code, uint pid)
    {
        // At is UTC Unix seconds. ReadMarker rejects values in the future, and
        // FindRunningInstaller compares process start times against it.
        var m = new Marker(sessionId, sid, code, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), pid);
        var tmp = MarkerPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(m, MarkerJson));
        // Writing to .tmp and then moving over the old file means a reader sees either the
        // previous marker or the complete new one.
        File.Move(tmp, MarkerPath, overwrite: true);
    }

    /// <summary>
    /// Waits for our windows to close after the CloseWindow notice and kills whatever
    /// is still open after 10s.
    /// </summary>
    private async Task CloseOurWindowsAsync()
    {
        var ours = Path.Combine(AppContext.BaseDirectory, "GalraVio.exe");
        var deadline = Environment.TickCount64 + (long)WindowsCloseWait.TotalMilliseconds;
        while (true)
        {
            // Filtering by image path ignores same-named processes that run from another folder.
            var all = Process.GetProcessesByName("GalraVio");
            var windows = all.Where(p => SamePath(UserSession.ImagePath(p.Id), ours)).ToList();
            foreach (var p in all.Except(windows)) p.Dispose();
            if (windows.Count == 0) return;

            // Once the 10 s deadline has passed, every remaining window is killed. A failure is
            // logged, and the installer still starts.
            if (Environment.TickCount64 > deadline)
            {
                foreach (var p in windows)
                {
                    try { p.Kill(); _log.Warn("update", $"closed window pid={p.Id}"); }
                    catch (Exception ex) { _log.Warn("update", $"cannot close pid={p.Id}: {ex.Message}"); }
                    p.Dispose();
                }
                return;
            }
            // The process list is rebuilt on every 500 ms poll, so the handles from this round are
            // released first.
            foreach (var p in windows) p.Dispose();
            await Task.Delay(500).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null image path never counts as a match. Both paths are expanded to full form before an
    /// ordinal, case-insensitive comparison.
    /// </summary>
    private static bool SamePath(string? a, string b) =>
        a is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static Marker? ReadMarker(FileLog log)
    {
        if (!File.Exists(MarkerPath)) return null;
        // Planting a marker needs write access to the folder; reading one is only worth it
        // when the folder is ours, otherwise the file is not ours either.
        if (!SecureDirs.EnsureUpdateDir(UpdateDir, log))
        {
            log.Warn("update", "update folder is not locked down — relaunch marker ignored");
            return null;
        }
        try
        {
            var m = JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerPath), MarkerJson);
            // Accepts only a positive code and a timestamp that is positive and not later than
            // now. Anything else is logged and ignored.
            if (m is not null && m.Code > 0 && m.At > 0 && m.At <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return m;
            log.Warn("update", "invalid relaunch marker");
        }
        catch (Exception ex) { log.Warn("update", "relaunch marker unreadable: " + ex.Message); }
        return null;
    }

    private static void RelaunchFromMarker(FileLog log, bool ignoreAge = false, bool failed = false)
    {
        var m = ReadMarker(log);
        if (m is null) return;
        // Deleting before relaunching means a marker reopens the window at most once.
        TryDelete(MarkerPath);
        Relaunch(log, m, ignoreAge, failed);
    }

    private static void Relaunch(FileLog log, Marker m, bool ignoreAge = false, bool failed = false)
    {
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(m.At);
        // Age is measured from the marker's UTC timestamp: a marker written 45 minutes ago is
        // dropped unless ignoreAge is set.
        if (!ignoreAge && age > RelaunchWindow) { log.Info("update", $"relaunch marker too old ({age.TotalMinutes:0} min)"); return; }

        // Give the window that asked for the update up to 30s to exit first.
        WaitForExit(m.Pid, TimeSpan.FromSeconds(30));

        // A build still below the target forces the failed path. For example, marker code 412 with
        // running 411 gives --update-failed even after exit 0.
        failed |= OwConstants.VersionCode < m.Code;   // intent + reality, even on stale markers

        var ours = Path.Combine(AppContext.BaseDirectory, "GalraVio.exe");
        // A null diag is logged as "ok".
        var diag = UserSession.Launch(m.SessionId, m.Sid, ours, failed ? "--update-failed" : "--after-update");
        log.Warn("update", $"relaunch window in session {m.SessionId} (code {m.Code}, now {OwConstants.VersionCode}, failed={failed}): {diag ?? "ok"}");
    }

    private static void WaitForExit(uint pid, TimeSpan timeout)
    {
        // Pid 0 means there is no requesting window to wait for.
        if (pid == 0) return;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            // Waits only if the pid still belongs to a process named GalraVio, since a reused pid
            // could be an unrelated process.
            if (!string.Equals(p.ProcessName, "GalraVio", StringComparison.OrdinalIgnoreCase)) return;
            p.WaitForExit(timeout);
        }
        catch (ArgumentException) { }          // already gone
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Every error is swallowed, so a missing or locked file never interrupts the update flow.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }
}
