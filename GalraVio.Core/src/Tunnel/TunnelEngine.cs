/*
 * Runs one tunnel session at a time. ConnectAsync validates the subscription profiles and app
 * rules, then, under one lock, stops any previous session and starts a Session. The Session's
 * background loop resolves and pre-tests server addresses, launches an Xray process and a sing-box
 * process that forwards through it, and proves the path with an HTTP probe. After a good probe the
 * session runs the ready hook, publishes Connected, streams traffic counters from the sing-box
 * controller, and runs a watchdog woken by a timer or by network-change and resume nudges.
 * Retriable failures retry with a growing delay up to a fixed count; other failures, or running
 * out of retries, stop the processes, run the idle hook and publish Error.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Vless;

namespace GalraVio.Core.Tunnel;

/// <summary>One session: config → sing-box worker → handshake probe → watchdog
/// → reconnect/backoff. Pure logic; no UI, no autostart. Lifecycle commands are
/// serialized (no Connect/Disconnect races).</summary>
public sealed class TunnelEngine : IDisposable
{
    /// <summary>
    /// Raised from whichever thread publishes, including session background tasks; a throwing
    /// listener is logged and does not stop the session.
    /// </summary>
    public event Action<TunnelStatus>? StatusChanged;
    /// <summary>
    /// Number of retriable failures in a row allowed before the session gives up; the counter
    /// resets after each successful connect.
    /// </summary>
    public const int MaxAttempts = 10;
    /// <summary>
    /// Upper bound on parsed profiles; a list with more valid entries is rejected as a whole rather
    /// than truncated.
    /// </summary>
    private const int MaxProfiles = 16;
    /// <summary>
    /// Retry n waits entry n-1, and every retry past the fourth reuses the last entry: retries 1, 2
    /// and 3 wait 5, 15 and 30 seconds, and retries 4 through 10 wait 60.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
        { TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Longest wait between watchdog probes while connected; a nudge cuts it short.
    /// </summary>
    private static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Per-address TCP connect limit used when ranking resolved addresses.
    /// </summary>
    private static readonly TimeSpan PretestTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Serves as both the HTTP connect timeout and the whole-request timeout of one probe attempt.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long to keep polling for the Xray bridge and the sing-box probe port to accept
    /// connections after starting them.
    /// </summary>
    private static readonly TimeSpan CoreReadyTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Cleared when a TUN session stops so that names cached while traffic went through the tunnel
    /// are looked up again.
    /// </summary>
    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    /// <summary>
    /// Returns 0 on success and writes the index of the interface Windows would route the given
    /// IPv4 destination over.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern uint GetBestInterface(uint destination, out uint index);

    private readonly FileLog _log;
    private readonly TunnelEngineOptions _options;
    /// <summary>
    /// Serializes ConnectAsync and DisconnectAsync so only one of them starts or stops a session at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _opLock = new(1, 1);

    /// <summary>
    /// Guards only _status; the StatusChanged event is raised outside this lock.
    /// </summary>
    private readonly object _statusLock = new();
    private TunnelStatus _status = TunnelStatus.Disconnected;

    /// <summary>
    /// The current session, or null when idle; it is replaced and cleared only under _opLock, but
    /// the nudge paths read it without the lock.
    /// </summary>
    private Session? _session;

    public TunnelEngine(FileLog log, TunnelEngineOptions options)
    {
        _log = log;
        _options = options;
        // Removes a config.json that an earlier run may have left behind.
        DeleteCoreConfig();
        // Address changes on any adapter wake the current session's watchdog; Dispose
        // unsubscribes.
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
    }

    /// <summary>
    /// A missing run directory means there is nothing to delete, so that case stays silent; lock or
    /// permission errors are logged and otherwise ignored so stopping never fails on cleanup.
    /// </summary>
    private void DeleteCoreConfig()
    {
        try
        {
            File.Delete(Path.Combine(_options.RunDir, "config.json"));
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("tunnel", "could not remove previous core configuration");
        }
    }

    /// <summary>
    /// Called before the lock is taken, again once it is held, and repeatedly while establishing,
    /// because each of those moments can come long after the request was built.
    /// </summary>
    private static bool ProfilesAreFresh(ConnectRequest request) =>
        KeyProfiles.IsValidWindow(
            request.ProfilesFetchedAt, request.ProfilesExpiresAt, DateTimeOffset.UtcNow);

    /// <summary>
    /// Null-conditional, so a network change while idle does nothing.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e) => _session?.Nudge("network changed");

    /// <summary>Latest status snapshot (for a UI asking on startup).</summary>
    public TunnelStatus Status { get { lock (_statusLock) return _status; } }

    /// <summary>Path of the core log worker, for the UI to read incrementally.</summary>
    public string CoreLogPath => _options.CoreLogPath;

    /// <summary>
    /// Returns null once a session has been started, or an error code: BAD_KEY, PROFILES_EXPIRED or
    /// BAD_REQUEST. Success means only that the attempt began; progress arrives through
    /// StatusChanged.
    /// </summary>
    public async Task<string?> ConnectAsync(ConnectRequest req)
    {
        // Entries that do not parse as a subscription profile are dropped here, so the check below
        // counts usable profiles only.
        var profiles = KeyProfiles.Ordered(req.AccessUrls)
            .Select(VlessParser.TryParseSubscriptionProfile).OfType<VlessConfig>().ToArray();
        // Zero usable profiles and more than MaxProfiles both fail: for example, 20 valid URLs
        // give BAD_KEY rather than a session using the first 16.
        if (profiles.Length is > MaxProfiles or 0)
        {
            _log.Warn("tunnel", "no valid subscription profile list");
            return TunnelErrors.BadKey;
        }
        if (!ProfilesAreFresh(req)) return TunnelErrors.ProfilesExpired;
        var apps = ValidateApps(req.Apps);
        if (apps == null) return "BAD_REQUEST";

        // The checks above run without the lock, so a bad request fails at once even while another
        // command is in progress.
        await _opLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!ProfilesAreFresh(req)) return TunnelErrors.ProfilesExpired;
            // Replaces the old session without publishing Disconnected or running the idle hook,
            // so the status moves straight to the new session's Connecting.
            await StopSessionAsync(publishDisconnected: false, idle: false).ConfigureAwait(false);
            var session = new Session(this, req, profiles, apps);
            _session = session;
            // Start returns at once; the connect loop runs on the thread pool.
            session.Start();
            return null;
        }
        finally { _opLock.Release(); }
    }

    /// <summary>
    /// Stops the session if there is one, then runs the idle hook and publishes Disconnected even
    /// when no session existed.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await _opLock.WaitAsync().ConfigureAwait(false);
        try { await StopSessionAsync(publishDisconnected: true, idle: true).ConfigureAwait(false); }
        finally { _opLock.Release(); }
    }

    /// <summary>
    /// Wakes the watchdog for an early probe with more attempts after the machine resumes.
    /// </summary>
    public void OnResume() => _session?.Nudge("resume");

    /// <summary>
    /// The session reference is cleared before StopAsync is awaited, so nudges that arrive during
    /// the stop reach no session.
    /// </summary>
    private async Task StopSessionAsync(bool publishDisconnected, bool idle)
    {
        var old = _session;
        _session = null;
        if (old != null)
        {
            var status = Status;
            // Disconnecting is shown only when something was up; an already Disconnected status
            // goes straight to the final Disconnected below.
            if (publishDisconnected && status.State != TunnelState.Disconnected)
                Publish(status with { State = TunnelState.Disconnecting });
            // Waits for the loop, up to its own timeout, and for the processes to be disposed
            // before DNS is flushed.
            await old.StopAsync().ConfigureAwait(false);
            if (_options.Inbound == CoreInbound.Tun) FlushDns();
        }
        if (idle) Idle();
        if (publishDisconnected) Publish(TunnelStatus.Disconnected);
    }

    private void Publish(TunnelStatus status)
    {
        // The snapshot is updated before listeners run, so a listener reading Status sees the
        // value it was handed.
        lock (_statusLock) _status = status;
        try { StatusChanged?.Invoke(status); } catch (Exception ex) { _log.Error("tunnel", "status listener", ex); }
    }

    /// <summary>
    /// Hands the local proxy port to the host's ready hook, or 0 in TUN mode; false means the hook
    /// threw, which the session turns into PROXY_SET_FAILED.
    /// </summary>
    private bool Ready(int port)
    {
        try
        {
            _options.OnReady?.Invoke(port);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("tunnel", "ready hook", ex);
            return false;
        }
    }

    /// <summary>
    /// Runs the host's idle hook when the tunnel stops carrying traffic; exceptions are logged and
    /// swallowed so shutdown continues.
    /// </summary>
    private void Idle()
    {
        try { _options.OnIdle?.Invoke(); } catch (Exception ex) { _log.Error("tunnel", "idle hook", ex); }
    }

    /// <summary>
    /// Returns null if any entry is rejected, an empty list for null input, and otherwise the
    /// cleaned rules with case-insensitive duplicates removed.
    /// </summary>
    internal static List<AppMatch>? ValidateApps(IReadOnlyList<AppMatchDto>? apps)
    {
        var result = new List<AppMatch>();
        if (apps == null) return result;
        // Reject rather than truncate: silently dropping entries would yield a
        // config that quietly tunnels fewer apps than the user chose.
        if (apps.Count > 512) return null;
        foreach (var dto in apps)
        {
            // Every accepted value must look like an absolute drive path: 4 to 1024 characters, a
            // colon as the second character, and no control characters or double quotes.
            var value = dto.Value?.Trim() ?? "";
            if (value.Length is < 4 or > 1024 || value.Any(char.IsControl)
                || value[1] != ':' || value.Contains('"')) return null;
            switch (dto.Kind)
            {
                case AppMatchKind.Exe:
                    // AppMatcher normalizes the exe path; a null result rejects the whole list.
                    var executable = AppMatcher.NormalizeExePath(value);
                    if (executable == null) return null;
                    result.Add(new AppMatch(AppMatchKind.Exe, executable));
                    break;
                case AppMatchKind.Folder:
                    // Trailing backslashes are dropped and a bare drive root is refused: "C:\"
                    // trims to "C:", which has 2 characters and fails, while "C:\Tools\" is stored
                    // as "C:\Tools". Wildcards and ".." are refused too.
                    if (value.TrimEnd('\\').Length <= 3 || value.Contains('*')
                        || value.Contains("..")) return null;
                    result.Add(new AppMatch(AppMatchKind.Folder, value.TrimEnd('\\')));
                    break;
                case AppMatchKind.Package:
                    // A package rule must point inside a WindowsApps folder, contain exactly one
                    // '*' wildcard, and contain no "..".
                    if (!value.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase)
                        || value.Count(c => c == '*') != 1 || value.Contains(".."))
                        return null;
                    result.Add(new AppMatch(AppMatchKind.Package, value));
                    break;
                default:
                    return null;
            }
        }
        // Duplicates compare by kind and lowercased value and the first one is kept, so folders
        // "C:\App" and "c:\app" yield one rule.
        return result.DistinctBy(m => (m.Kind, m.Value.ToLowerInvariant())).ToList();
    }

    private static void FlushDns()
    {
        // The return value and any failure are ignored, so a DNS cache that cannot be flushed
        // never fails a disconnect.
        try { _ = DnsFlushResolverCache(); } catch { }
    }

    /// <summary>The physical interface Windows would use to reach the server,
    /// skipping the tunnel's own adapter.</summary>
    private static string? FindUpstreamInterface(string serverIp)
    {
        // Handles IPv4 literals only; a host name or IPv6 address gives null.
        if (!IPAddress.TryParse(serverIp, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return null;
        // The four address bytes are reinterpreted as a DWORD without reordering, so the value
        // keeps the memory layout of the network-order address; a nonzero return means no route
        // was found.
        if (GetBestInterface(BitConverter.ToUInt32(ip.GetAddressBytes()), out var index) != 0) return null;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!nic.Supports(NetworkInterfaceComponent.IPv4)) continue;
            // Skipped by name, so the tunnel adapter is never returned as the upstream even if
            // Windows would route through it.
            if (nic.Name.Equals(OwConstants.TunInterfaceName, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var v4 = nic.GetIPProperties().GetIPv4Properties();
                // Compares the route's interface index with each adapter's IPv4 index and returns
                // the matching adapter's friendly name.
                if (v4?.Index == index) return nic.Name;
            }
            catch (NetworkInformationException)
            {
                // Adapter can vanish mid-enumeration; skip it.
            }
        }
        // No adapter matched the index, or the only match was the tunnel adapter.
        return null;
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        // Blocks for at most ten seconds on the stop; a timeout or failure is ignored.
        try { DisconnectAsync().Wait(TimeSpan.FromSeconds(10)); } catch { /* app is exiting */ }
    }

    /// <summary>All mutable state of one connection attempt-lifecycle. Owned by
    /// the engine; Start/StopAsync are called by the engine under its op lock.</summary>
    private sealed class Session
    {
        /// <summary>
        /// The owning engine, used for its log, options, status publishing and hooks.
        /// </summary>
        private readonly TunnelEngine _engine;
        private readonly ConnectRequest _req;
        private readonly IReadOnlyList<VlessConfig> _profiles;
        private readonly List<AppMatch> _apps;
        /// <summary>
        /// Computed once from the split mode and the validated app list, and carried in every
        /// status.
        /// </summary>
        private readonly string _splitKey;
        /// <summary>
        /// Cancelled only by StopAsync; after that, every Publish from this session is suppressed.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Maximum count is 1, so any number of nudges before the watchdog next waits collapse into
        /// one wake-up.
        /// </summary>
        private readonly SemaphoreSlim _nudge = new(0, 1);

        private Task? _task;
        /// <summary>
        /// The sing-box process and the Xray process it forwards through; they are started and
        /// stopped together.
        /// </summary>
        private CoreProcess? _core;
        private CoreProcess? _xray;
        /// <summary>
        /// Local port of the Xray bridge, or 0 while no bridge runs, which makes the readiness wait
        /// skip the bridge check.
        /// </summary>
        private int _bridgePort;
        /// <summary>
        /// Bearer token for the sing-box controller, generated again on every core start.
        /// </summary>
        private string _secret = "";
        /// <summary>
        /// Profile index and address that last passed the probe; the next establish tries them
        /// first.
        /// </summary>
        private int? _pinnedProfile;
        private string? _pinned;
        /// <summary>
        /// Loopback ports chosen at each core start; in system proxy mode the proxy port is kept
        /// across restarts unless it must be replaced.
        /// </summary>
        private int _probePort;
        private int _ctrlPort;
        private int _proxyPort;
        /// <summary>
        /// Unix milliseconds of the first successful connect in this session; it is never reset, so
        /// later statuses report WasConnected and keep Since through reconnects.
        /// </summary>
        private long _since;
        /// <summary>
        /// Running byte totals plus the rates from the latest controller line; the rates drop to 0
        /// when the core stops.
        /// </summary>
        private long _rx, _tx, _rxRate, _txRate;
        private int? _pingMs;
        /// <summary>
        /// Consecutive failed attempts; it picks the backoff delay and drives the give-up check.
        /// </summary>
        private int _attempt;
        private string? _lastError;

        public Session(TunnelEngine m, ConnectRequest req,
            IReadOnlyList<VlessConfig> profiles, List<AppMatch> apps)
        {
            _engine = m;
            _req = req;
            _profiles = profiles;
            _apps = apps;
            _splitKey = SplitKey.Of(req.SplitMode, apps.Select(a => new AppMatchDto { Kind = a.Kind, Value = a.Value }));
        }

        private FileLog Log => _engine._log;
        private TunnelEngineOptions Options => _engine._options;

        /// <summary>
        /// Keeps the task so StopAsync can wait for the loop to finish.
        /// </summary>
        public void Start() => _task = Task.Run(() => RunAsync(_cts.Token));

        public void Nudge(string why)
        {
            // Ignored once stopping, so a late network event is not even logged.
            if (_cts.IsCancellationRequested) return;
            Log.Info("tunnel", "nudge: " + why);
            try { _nudge.Release(); } catch (SemaphoreFullException) { }
        }

        public async Task StopAsync()
        {
            // Cancellation comes first so the loop stops retrying; its exit is then awaited before
            // the processes are torn down.
            _cts.Cancel();
            if (_task != null)
            {
                // Exceptions and the 15-second timeout are swallowed; StopCore runs either way.
                try { await _task.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false); } catch { }
            }
            StopCore();
        }

        /// <summary>
        /// Since is set only in Connected or Reconnecting and only after a first connect; every
        /// other state carries null.
        /// </summary>
        private TunnelStatus Base(TunnelState state) => new()
        {
            State = state,
            WasConnected = _since != 0,
            FileId = _req.FileId,
            Since = state is TunnelState.Connected or TunnelState.Reconnecting ? (_since != 0 ? _since : null) : null,
            Rx = _rx,
            Tx = _tx,
            RxRate = _rxRate,
            TxRate = _txRate,
            PingMs = _pingMs,
            SplitKey = _splitKey,
            Country = _req.Country,
            Attempt = _attempt
        };

        private void Publish(TunnelState state, string? error = null, string? message = null,
            bool profilesExhausted = false)
        {
            // Keeps a stopping session from overwriting the engine's Disconnecting or Disconnected
            // status or a newer session's status.
            if (_cts.IsCancellationRequested) return;
            _engine.Publish(Base(state) with
            {
                ErrorCode = error,
                ErrorMessage = message,
                Retriable = error != null && TunnelErrors.IsRetriable(error),
                ProfilesExhausted = profilesExhausted
            });
        }

        /// <summary>
        /// Each pass publishes Connecting or Reconnecting with the previous error, then tries to
        /// establish. On success the pass stays in the watchdog until it reports a failure, and
        /// that failure goes through the same retry decision as an establish failure.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            Log.Info("tunnel",
                $"connect file={_req.FileId} country={_req.Country} split={_req.SplitMode} apps={_apps.Count} profiles={_profiles.Count} inbound={Options.Inbound}");
            try
            {
                // Outer attempts cover transport failures (dead server, network
                // blip). A fresh process start then.

                _attempt = 0;
                while (!ct.IsCancellationRequested)
                {
                    Publish(_attempt == 0 ? TunnelState.Connecting : TunnelState.Reconnecting, _lastError);

                    var (ok, err, detail, profilesExhausted) = await EstablishAsync(ct).ConfigureAwait(false);

                    if (ok)
                    {
                        _attempt = 0;
                        _lastError = null;
                        // Only the first success sets the start time, so the connected-since time
                        // survives reconnects.
                        if (_since == 0) _since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // The ready hook gets the proxy port only in system proxy mode; if the
                        // hook throws, the session ends with an error that is never retried.
                        if (!_engine.Ready(Options.Inbound == CoreInbound.SystemProxy ? _proxyPort : 0))
                        {
                            StopCore();
                            _engine.Idle();
                            Publish(TunnelState.Error, TunnelErrors.ProxySetFailed, "system proxy");
                            return;
                        }
                        Publish(TunnelState.Connected);
                        (err, detail) = await RunConnectedAsync(ct).ConfigureAwait(false);
                        if (ct.IsCancellationRequested) return; // user asked to stop; no error
                    }
                    // After a connected stretch, err and detail hold the watchdog's failure, and
                    // profilesExhausted keeps the false from the successful establish.
                    if (ct.IsCancellationRequested) return;

                    // A dead engine can't be retried in place — start a new one.
                    if (_core is { HasExited: true }) StopCore();

                    _lastError = err;
                    // The counter grows only for retriable errors; a non-retriable error gives up
                    // at once, and the eleventh retriable failure in a row also gives up.
                    if (TunnelErrors.IsRetriable(err) && ++_attempt <= MaxAttempts) { /* fall through to backoff */ }
                    else
                    {
                        StopCore();
                        Log.Warn("tunnel", "giving up: " + err + " " + detail);
                        _engine.Idle();
                        Publish(TunnelState.Error, err, detail, profilesExhausted);
                        return;
                    }

                    // _attempt is at least 1 here: attempt 1 picks 5 s, attempt 3 picks 30 s, and
                    // attempt 7 clamps to index 3 and picks 60 s.
                    var delay = Backoff[Math.Min(_attempt - 1, Backoff.Length - 1)];
                    Log.Warn("tunnel", $"{err} {detail}; retry #{_attempt} in {delay.TotalSeconds:0}s");
                    // Before any connect the pending retry shows as Error with its code, and after
                    // one it shows as Reconnecting; either way the loop goes on after the delay.
                    Publish(_since == 0 ? TunnelState.Error : TunnelState.Reconnecting, err, detail, profilesExhausted);
                    // Cancellation during this wait throws and is caught below as a quiet stop.
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends the session: the processes are stopped, the idle
                // hook runs and INTERNAL is published.
                Log.Error("tunnel", "session crashed", ex);
                StopCore();
                _engine.Idle();
                Publish(TunnelState.Error, TunnelErrors.Internal, ex.Message);
            }
        }

        /// <summary>Resolve all profiles concurrently, the pinned one first,
        /// then try addresses round-robin across the profiles.</summary>
        private async Task<(bool ok, string? err, string? detail, bool profilesExhausted)> EstablishAsync(
            CancellationToken ct)
        {
            // These preconditions return errors without starting any process; TunnelErrors decides
            // which of them the loop retries.
            if (!ProfilesAreFresh(_req))
                return (false, TunnelErrors.ProfilesExpired, null, false);
            if (!File.Exists(Options.CoreExePath) || !File.Exists(Options.XrayExePath))
                return (false, TunnelErrors.CoreMissing, "sing-box or Xray is missing", false);
            if (!NetworkInterface.GetIsNetworkAvailable())
                return (false, TunnelErrors.NoNetwork, "no network", false);

            // OrderBy on a bool sorts false first and is stable, so the pinned profile leads and
            // the rest keep their order; with no pin every key is true and the order does not
            // change.
            var candidates = await Task.WhenAll(
                    Enumerable.Range(0, _profiles.Count)
                        .OrderBy(index => index != _pinnedProfile)
                        .Select(index => ResolveProfileAsync(index, ct))).ConfigureAwait(false);
            if (!ProfilesAreFresh(_req))
                return (false, TunnelErrors.ProfilesExpired, null, false);
            var profileCount = _profiles.Count;
            // Address rank is the outer loop and profile the inner one: if profile A has 3
            // addresses and B has one, the order is A0, B0, A1, A2.
            var maxAddresses = candidates.Max(profile => profile.Addresses.Count);
            var attemptedProfiles = new HashSet<int>();
            var probeFailed = false;
            string? coreFailure = null;
            for (var i = 0; i < maxAddresses; i++)
            {
            foreach (var (profileIndex, addresses, _) in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // Profiles with fewer addresses drop out of later ranks; a profile whose DNS
                // lookup failed has none.
                if (i >= addresses.Count) continue;
                if (!ProfilesAreFresh(_req))
                    return (false, TunnelErrors.ProfilesExpired, null, false);
                var key = _profiles[profileIndex]; var ip = addresses[i];
                var profile = $"{profileIndex + 1}/{profileCount}";
                attemptedProfiles.Add(profileIndex);
                Log.Info("tunnel", $"subscription profile {profile} attempt address={i + 1}/{addresses.Count}");
                // StartCore returns null on success or an error text; readiness is awaited only
                // after a successful start.
                var start = StartCore(key, ip);
                var readiness = start ?? await WaitCoreReadyAsync(ct).ConfigureAwait(false);
                // Only a core that started but never became ready gets one more start, and only in
                // system proxy mode, where the proxy port is the one kept across starts.
                if (start == null && readiness != null && Options.Inbound == CoreInbound.SystemProxy)
                {
                    // Another process (often the previous core, when Windows
                    // recycles its socket) grabbed the port between selection
                    // and use. Start exactly one fresh core with a fresh port.
                    Log.Warn("tunnel", "core not ready; retrying with a new proxy port");
                    StopCore();
                    // Zero makes StartCore allocate a new proxy port.
                    _proxyPort = 0;
                    readiness = StartCore(key, ip) ?? await WaitCoreReadyAsync(ct).ConfigureAwait(false);
                }
                if (readiness != null)
                {
                    StopCore();
                    // Kept so that, if nothing else works, the result is ENGINE_START_FAILED with
                    // the last core's message.
                    coreFailure = readiness;
                    Log.Warn("tunnel", "subscription profile " + profile + " failed=core_start");
                    continue;
                }
                // One attempt is enough here because the next address or profile is the fallback.
                var ping = await ProbeAsync(1, ct).ConfigureAwait(false);
                if (ping != null)
                {
                    // Pinned for the next reconnect, where CandidatesAsync moves this address to
                    // the front if it still connects in the pre-test.
                    _pinnedProfile = profileIndex;
                    _pinned = ip;
                    _pingMs = ping;
                    Log.Info("tunnel", $"subscription profile {profile} connected latency_ms={ping}");
                    Log.Info("tunnel", $"subscription profiles attempted={attemptedProfiles.Count}/{profileCount}");
                    // The reader is tied to the session token and to the core that just passed the
                    // probe.
                    StartTrafficReader(ct);
                    return (true, null, null, false);
                }
                Log.Warn("tunnel", "subscription profile " + profile + " failed=probe");
                probeFailed = true;
                StopCore();
            }
            }
            Log.Warn("tunnel", $"subscription profiles attempted={attemptedProfiles.Count}/{profileCount}");
            // Failures rank in this order: any probe failure, then any core start failure, then
            // the first DNS error, then no addresses at all; each of these reports the profiles as
            // exhausted.
            if (probeFailed)
                return (false, TunnelErrors.ProbeFailed, "subscription profiles failed", true);
            if (coreFailure != null)
                return (false, TunnelErrors.EngineStartFailed, coreFailure, true);
            var dnsError = candidates.Select(candidate => candidate.Error).FirstOrDefault(error => error != null);
            return dnsError != null
                ? (false, TunnelErrors.NoNetwork, dnsError, true)
                : (false, TunnelErrors.ServerUnreachable, "no addresses", true);
        }

        /// <summary>
        /// Turns resolution failures into an error string instead of an exception, so one bad host
        /// cannot fail Task.WhenAll for every profile.
        /// </summary>
        private async Task<(int Index, List<string> Addresses, string? Error)> ResolveProfileAsync(
            int index, CancellationToken ct)
        {
            var key = _profiles[index];
            var pinned = index == _pinnedProfile ? _pinned : null;
            try
            {
                return (index, await CandidatesAsync(key, pinned, ct).ConfigureAwait(false), null);
            }
            catch (SocketException ex)
            {
                return (index, new List<string>(), $"dns profile {index + 1}/{_profiles.Count}: {ex.SocketErrorCode}");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation the session token did not cause is reported as a timeout; a
                // session cancellation propagates and ends the establish.
                return (index, new List<string>(), $"dns profile {index + 1}/{_profiles.Count}: timeout");
            }
        }

        private async Task<List<string>> CandidatesAsync(
            VlessConfig key, string? pinned, CancellationToken ct)
        {
            var resolved = await Dns.GetHostAddressesAsync(key.Host, ct).ConfigureAwait(false);
            // Only IPv4 addresses are kept, deduplicated and sorted ordinally, so ties in the
            // ranking below keep a fixed order.
            var ips = resolved.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .Distinct()
                .OrderBy(ip => ip, StringComparer.Ordinal)
                .ToList();
            // An answer with no IPv4 address is treated like an unknown host.
            if (ips.Count == 0) throw new SocketException((int)SocketError.HostNotFound);
            // Pre-test in parallel; dead addresses fall to the end, last known
            // good one pinned first on a reconnect.
            var results = await Task.WhenAll(ips.Select(async ip =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    using var tcp = new TcpClient(AddressFamily.InterNetwork);
                    using var tcs = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    tcs.CancelAfter(PretestTimeout);
                    // The connect time to the server port gives the ranking latency; any failure,
                    // including the 2-second limit, records null.
                    await tcp.ConnectAsync(IPAddress.Parse(ip), key.Port, tcs.Token).ConfigureAwait(false);
                    return (ip, (long?)sw.ElapsedMilliseconds);
                }
                catch { return (ip, (long?)null); }
            })).ConfigureAwait(false);
            // The pinned address ranks first only while reachable, then addresses sort by latency
            // with unreachable ones last: pinned B at 80 ms, A at 20 ms and unreachable C give B,
            // A, C.
            var sorted = results.OrderBy(r => r.Item1 == pinned && r.Item2 != null ? 0 : 1)
                .ThenBy(r => r.Item2 ?? long.MaxValue)
                .Select(r => r.Item1).ToList();
            Log.Info("tunnel", $"candidates {sorted.Count} pinned={pinned != null}");
            return sorted;
        }

        /// <summary>
        /// Returns null on success or a redacted error text; on failure it stops whatever it had
        /// started, so no half-built pair of processes is left running.
        /// </summary>
        private string? StartCore(VlessConfig key, string serverIp)
        {
            // Stops any previous pair first, which also deletes the old config file.
            StopCore();
            try
            {
                Directory.CreateDirectory(Options.RunDir);
                // Ports are taken in a fixed order, each excluding the earlier ones, so no two
                // inbounds share a port.
                _probePort = FreePort(_proxyPort);
                _ctrlPort = FreePort(_proxyPort, _probePort);
                // The proxy port is allocated only when unset, so restarts in system proxy mode
                // reuse it.
                if (Options.Inbound == CoreInbound.SystemProxy && _proxyPort == 0)
                    _proxyPort = FreePort(_probePort, _ctrlPort);
                // 16 random bytes give a 32-character hex token for the controller.
                _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var overrides = Options.OverridesPath != null
                    ? CoreOverrides.Load(Options.OverridesPath, Log)
                    : new CoreOverrides(null);
                _bridgePort = FreePort(_probePort, _ctrlPort, _proxyPort);
                // Xray listens on the bridge port with a fixed username and a fresh 48-character
                // hex password, and sing-box gets the same values to forward through it.
                var bridge = new XrayBridgeOptions(
                    _bridgePort,
                    "galravio",
                    Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                    Options.XrayExePath);
                // Only TUN mode hands Xray the physical adapter for reaching the server; otherwise
                // it gets null.
                var upstreamInterface = Options.Inbound == CoreInbound.Tun
                    ? FindUpstreamInterface(serverIp) : null;
                var xrayConfig = XrayConfigBuilder.BuildJson(
                    key,
                    serverIp,
                    bridge.Port,
                    bridge.Username,
                    bridge.Password,
                    null,
                    upstreamInterface);
                // Xray starts before sing-box so the bridge that sing-box points at already
                // exists.
                _xray = CoreProcess.StartXray(bridge.ExecutablePath, xrayConfig, Options.RunDir, Log);
                // The MTU comes from the overrides file when it sets one, and is 9000 otherwise.
                var build = new CoreBuildOptions
                {
                    Key = key,
                    XrayBridge = bridge,
                    Inbound = Options.Inbound,
                    ProxyPort = _proxyPort,
                    SplitMode = _req.SplitMode,
                    Apps = _apps,
                    SelfFolders = Options.SelfFolders,
                    BlockAds = _req.BlockAds,
                    Verbose = _req.Verbose,
                    LogPath = Options.CoreLogPath,
                    ProbePort = _probePort,
                    ControllerPort = _ctrlPort,
                    ControllerSecret = _secret,
                    Mtu = overrides.Mtu ?? 9000
                };
                var configPath = Path.Combine(Options.RunDir, "config.json");
                Directory.CreateDirectory(Path.GetDirectoryName(Options.CoreLogPath)!);
                // Rotates the sing-box log before each start once it exceeds 4 MiB.
                TrimLog(Options.CoreLogPath, 4 * 1024 * 1024);
                // The config holds the server details; StopCore and the engine constructor delete
                // it.
                File.WriteAllText(configPath, SingBoxConfigBuilder.BuildJson(build));
                _core = CoreProcess.Start(Options.CoreExePath, configPath, Options.RunDir, Log);
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("tunnel", "core start", ex);
                StopCore();
                // The message is redacted before it can reach a status or the UI.
                return Redactor.Redact(ex.Message);
            }
        }

        /// <summary>sing-box prints "started" before binding its inbound.</summary>
        private async Task<string?> WaitCoreReadyAsync(CancellationToken ct)
        {
            // Polls every 150 ms until both ports accept a connection, a process exits, or 8
            // seconds pass.
            var w = Stopwatch.StartNew();
            while (w.Elapsed < CoreReadyTimeout)
            {
                ct.ThrowIfCancellationRequested();
                // The exit check comes first, so a crashed core reports its stderr tail instead of
                // waiting out the timeout.
                if (_core is null or { HasExited: true })
                {
                    var err = _core?.StderrTail.Trim() ?? "";
                    return $"core exited ({_core?.ExitCode}): {LastLines(err, 3)}";
                }
                if (_xray is { HasExited: true })
                    return $"Xray exited ({_xray.ExitCode}): {LastLines(_xray.StderrTail, 3)}";
                try
                {
                    // The bridge is checked before the probe port because sing-box forwards
                    // through it.
                    if (_bridgePort != 0)
                    {
                        using var bridge = new TcpClient();
                        await bridge.ConnectAsync(IPAddress.Loopback, _bridgePort, ct).ConfigureAwait(false);
                    }
                    using var tcp = new TcpClient();
                    await tcp.ConnectAsync(IPAddress.Loopback, _probePort, ct).ConfigureAwait(false);
                    return null;
                }
                catch (SocketException) { await Task.Delay(150, ct).ConfigureAwait(false); }
            }
            // Neither process exited, but the ports did not accept connections in time.
            return "core not ready";
        }

        /// <summary>gstatic 204 through the probe inbound: proves the whole chain
        /// (sing-box → VLESS → server egress) carries traffic, not just connect.</summary>
        private async Task<int?> ProbeAsync(int attempts, CancellationToken ct)
        {
            for (var i = 0; i < attempts; i++)
            {
                // Attempt i first waits i seconds: with 3 attempts that is 0, 1 and 2 seconds, on
                // top of up to 5 seconds per request.
                if (i > 0) await Task.Delay(TimeSpan.FromSeconds(i), ct).ConfigureAwait(false);
                // Session cancellation propagates; any other error, probe timeouts included, is
                // logged and the next attempt runs.
                try
                {
                    // Requests go through the sing-box probe inbound on loopback, and redirects
                    // are off so only a direct 204 counts.
                    using var handler = new SocketsHttpHandler
                    {
                        Proxy = new WebProxy($"http://127.0.0.1:{_probePort}"),
                        UseProxy = true,
                        AllowAutoRedirect = false,
                        ConnectTimeout = ProbeTimeout
                    };
                    using var http = new HttpClient(handler) { Timeout = ProbeTimeout };
                    var w = Stopwatch.StartNew();
                    // Only the headers are awaited; the body is never read.
                    using var resp = await http.GetAsync(
                        OwConstants.ProbeUrl,
                        HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    // The latency covers the local inbound and the full round trip through the
                    // server.
                    if (resp.StatusCode == HttpStatusCode.NoContent)
                        return (int)w.ElapsedMilliseconds;
                    Log.Warn("probe", $"unexpected {(int)resp.StatusCode}");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { Log.Warn("probe", "failed: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return null;
        }

        /// <summary>Liveness check: core alive, periodic probe. Returns the error
        /// to treat as a transport failure, or stops (return) on cancellation.</summary>
        private async Task<(string err, string detail)> RunConnectedAsync(CancellationToken ct)
        {
            // Counts consecutive failed probes; any success resets it.
            var failures = 0;
            while (!ct.IsCancellationRequested)
            {
                // True when nudged and false when the period ran out; throws on cancellation.
                var nudged = await _nudge.WaitAsync(WatchdogPeriod, ct).ConfigureAwait(false);
                if (nudged) await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); // settle

                if (_core is null or { HasExited: true })
                {
                    Log.Warn("tunnel", "core died: " + LastLines(_core?.StderrTail ?? "", 3));
                    return (TunnelErrors.EngineDied, "core exited");
                }
                if (_xray is { HasExited: true })
                {
                    Log.Warn("tunnel", "Xray died: " + LastLines(_xray.StderrTail, 3));
                    return (TunnelErrors.EngineDied, "Xray exited");
                }
                // A nudged check gets three probe attempts to ride out a network change, while a
                // timed check gets one.
                var ping = await ProbeAsync(nudged ? 3 : 1, ct).ConfigureAwait(false);
                if (ping != null) { failures = 0; _pingMs = ping; continue; }
                failures++;
                Log.Warn("tunnel", $"watchdog probe failed ({failures})");
                // One flaky probe is not a dead tunnel; two in a row are.
                if (failures >= 2) return (TunnelErrors.ServerUnreachable, "watchdog");
            }
            // Reached only when cancelled between waits; the caller checks cancellation and
            // discards this result.
            return (TunnelErrors.Internal, "cancelled");
        }

        /// <summary>
        /// The reader captures the port, secret and core at start, and its reference check ends it
        /// once StopCore clears or replaces _core, so each core has at most one reader.
        /// </summary>
        private void StartTrafficReader(CancellationToken sessionCt)
        {
            var port = _ctrlPort;
            var secret = _secret;
            var core = _core;
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false })
                {
                    Timeout = Timeout.InfiniteTimeSpan // Stream lives for the connection.
                };
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", secret);
                // TickCount64 of the last publish; starting at 0 makes the first line publish at
                // once.
                var lastPublish = 0L;
                while (!sessionCt.IsCancellationRequested
                       && ReferenceEquals(core, _core) && core is { HasExited: false })
                {
                    try
                    {
                        await using var stream = await http.GetStreamAsync(
                            $"http://127.0.0.1:{port}/traffic", sessionCt).ConfigureAwait(false);
                        using var reader = new StreamReader(stream);
                        string? line;
                        // Each line is one JSON object whose up and down values are byte counts; a
                        // missing field counts as 0.
                        while ((line = await reader.ReadLineAsync(sessionCt).ConfigureAwait(false)) != null)
                        {
                            if (!ReferenceEquals(core, _core)) return;
                            using var doc = System.Text.Json.JsonDocument.Parse(line);
                            var up = doc.RootElement.TryGetProperty("up", out var u) ? u.GetInt64() : 0;
                            var down = doc.RootElement.TryGetProperty("down", out var d) ? d.GetInt64() : 0;
                            // Each line's values become the current rates and are added to the
                            // running totals.
                            _txRate = up; _rxRate = down;
                            _tx += up; _rx += down;
                            // ~1 Hz updates; never flood on large bursts.
                            var now = Environment.TickCount64;
                            // Publishes only while the engine shows Connected, so traffic lines
                            // never turn a Reconnecting or Disconnecting status back into
                            // Connected.
                            if (now - lastPublish >= 900 && _engine.Status.State == TunnelState.Connected)
                            {
                                lastPublish = now;
                                Publish(TunnelState.Connected);
                            }
                        }
                    }
                    catch (OperationCanceledException) { return; }
                    catch { /* controller restarted or core died: watchdog decides */ }
                    // After the stream ends or fails, the reader reconnects one second later while
                    // the same core is still alive.
                    try { await Task.Delay(1000, sessionCt).ConfigureAwait(false); } catch { return; }
                }
            }, sessionCt);
        }

        /// <summary>
        /// References are cleared before disposal, so the traffic reader and the readiness and
        /// liveness checks stop seeing the old processes.
        /// </summary>
        private void StopCore()
        {
            var core = _core;
            var xray = _xray;
            _core = null;
            _xray = null;
            // Zero marks the bridge as absent for WaitCoreReadyAsync.
            _bridgePort = 0;
            if (core != null) { try { core.Dispose(); } catch (Exception ex) { Log.Error("tunnel", "core stop", ex); } }
            if (xray != null) { try { xray.Dispose(); } catch (Exception ex) { Log.Error("tunnel", "Xray stop", ex); } }
            // Rates drop to 0, while the totals keep counting across restarts.
            _rxRate = _txRate = 0;
            _engine.DeleteCoreConfig(); // contains node uuid/host
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free ephemeral loopback port, which is released and
        /// returned; a match with an excluded value retries, and an excluded 0 never matches.
        /// </summary>
        private static int FreePort(params int[] exclude)
        {
            while (true)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                var port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                if (!exclude.Contains(port)) return port;
            }
        }

        /// <summary>
        /// A failed rotation is ignored, so logging problems never stop the core from starting.
        /// </summary>
        private static void TrimLog(string path, long max)
        {
            try
            {
                // Called once per core start, so at most one rotation happens per start.
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length > max)
                {
                    // One rotation generation keeps a restart loop bounded while
                    // preserving the previous process diagnostics.
                    File.Copy(path, path + ".1", overwrite: true);
                    // Truncate empties the file in place, and the stream is disposed right away.
                    using var fs = new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite);
                }
            }
            catch { }
        }

        /// <summary>
        /// Splits on newlines, trims each entry (which also drops carriage returns) and removes
        /// blanks, then joins the last n with " | ": "a\r\nb\n\nc" with n = 2 gives "b | c".
        /// </summary>
        private static string LastLines(string s, int n) =>
            string.Join(" | ", s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(n));
    }
}
