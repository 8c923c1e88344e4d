/*
 * Exercises VpnController against the backend of the shared App fixture, using either a real
 * LocalTunnel or RecordingTunnel, which records what it is handed and lets a test raise statuses.
 * A connect asks the signed-in ApiClient about the key for a file and hands the tunnel a
 * ConnectRequest. It then writes the selection into the SettingsStore. Once StartKeyWatch has run,
 * status events coming back through the tunnel's StatusChanged drive the controller's renewal and
 * KeyLost logic. Each test builds its own controller, settings and tunnel, so only the fixture's
 * backend and sign-in are shared.
 */
using GalraVio.App.Models;
using GalraVio.App.Services;
using GalraVio.Core.Ipc;
using GalraVio.Core.Tunnel;

namespace GalraVio.Tests.App;

/// <summary>
/// xUnit runs every class in the "App" collection one after another and injects a single AppFixture
/// instance into all of them.
/// </summary>
[Collection("App")]
public class VpnControllerTests(AppFixture app)
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Reads the fixture's file list and returns the two ids ConnectAsync takes; the null-forgiving
    /// operators turn a missing field into a NullReferenceException rather than an assertion
    /// message.
    /// </summary>
    private static async Task<(long FileId, long TelegramUserId)> FileAsync(ApiClient api, int index)
    {
        var file = (await AppFixture.FilesAsync(api))[index]!;
        return (file["file_id"]!.GetValue<long>(), file["telegram_user_id"]!.GetValue<long>());
    }

    [Fact]
    public async Task Connect_hands_the_keys_profiles_to_the_tunnel_and_remembers_the_file()
    {
        var api = await app.SignedInAsync();
        var (fileId, telegramUserId) = await FileAsync(api, 0);
        var settings = new SettingsStore();
        using var tunnel = new LocalTunnel();
        var statuses = new StatusLog();
        // The subscription is made before connecting so the first Connecting status is not missed.
        tunnel.StatusChanged += statuses.Add;
        var vpn = new VpnController(api, tunnel, settings, app.Log);

        await vpn.ConnectAsync(fileId, telegramUserId, None);

        // The status is awaited because ConnectAsync returns once the tunnel has accepted, before
        // the tunnel reports its progress.
        var status = await statuses.WaitFor(s => s.State == TunnelState.Connecting);
        // A fresh SettingsStore yields split key "off", and the country carried in the status is
        // the one the controller resolved for this file.
        Assert.Equal((fileId, "DE", "off"), (status.FileId, status.Country, status.SplitKey));
        // A successful connect remembers the file, its owner's id and the country in the settings,
        // so the same selection can be restored later.
        Assert.Equal((fileId, telegramUserId, "DE"), (settings.Current.SelectedFileId, settings.Current.SelectedTelegramId, settings.Current.LastCountry));
        // The disconnect stops the real tunnel before `using` disposes it.
        await vpn.DisconnectAsync();
    }

    [Fact]
    public async Task A_key_that_is_not_ready_or_no_file_fails_the_connect()
    {
        var api = await app.SignedInAsync();
        var (fileId, telegramUserId) = await FileAsync(api, 1);
        // Putting the key in this state makes the controller refuse before it builds any request.
        app.Backend.SetKeyStatus(fileId, "temporarily_unavailable");
        var tunnel = new RecordingTunnel();
        var vpn = new VpnController(api, tunnel, new SettingsStore(), app.Log);

        var ex = await Assert.ThrowsAsync<BridgeException>(() => vpn.ConnectAsync(fileId, telegramUserId, None));
        Assert.Equal("KEY_TEMPORARILY_UNAVAILABLE", ex.Code);
        // A file id of 0 is rejected as BAD_REQUEST, also without reaching the tunnel.
        Assert.Equal("BAD_REQUEST", (await Assert.ThrowsAsync<BridgeException>(() => vpn.ConnectAsync(0, telegramUserId, None))).Code);
        // Neither refusal above produced a ConnectRequest, so both checks run before the tunnel is
        // called.
        Assert.Empty(tunnel.Requests);

        // A non-null string returned by the tunnel's ConnectAsync surfaces as the BridgeException
        // code, even for a ready key.
        tunnel.Refusal = "BAD_KEY";
        app.Backend.SetKeyStatus(fileId, "ready");
        Assert.Equal("BAD_KEY", (await Assert.ThrowsAsync<BridgeException>(() => vpn.ConnectAsync(fileId, telegramUserId, None))).Code);
    }

    [Fact]
    public async Task Expired_profiles_are_renewed_and_a_lost_key_disconnects()
    {
        var api = await app.SignedInAsync();
        var (fileId, telegramUserId) = await FileAsync(api, 0);
        var tunnel = new RecordingTunnel();
        var vpn = new VpnController(api, tunnel, new SettingsStore(), app.Log);
        string? lost = null;
        vpn.KeyLost += code => lost = code;
        // The watch is started before connecting so that it sees every status the tunnel raises
        // afterwards.
        vpn.StartKeyWatch();
        await vpn.ConnectAsync(fileId, telegramUserId, None);

        // A ProfilesExpired error makes the controller fetch the key again and send a second
        // ConnectRequest without any call from the test.
        tunnel.Raise(new TunnelStatus { State = TunnelState.Error, ErrorCode = TunnelErrors.ProfilesExpired });
        await WaitUntil(() => tunnel.Requests.Count == 2);
        // The renewed request carries a fetch time no earlier than the first one.
        Assert.True(tunnel.Requests[1].ProfilesFetchedAt >= tunnel.Requests[0].ProfilesFetchedAt);

        // Once the key is blocked, the next expiry is answered with a disconnect and
        // KeyLost("KEY_BLOCKED") instead of a renewal.
        app.Backend.SetKeyStatus(fileId, "blocked");
        tunnel.Raise(new TunnelStatus { State = TunnelState.Error, ErrorCode = TunnelErrors.ProfilesExpired });
        await WaitUntil(() => tunnel.Disconnects == 1);
        Assert.Equal("KEY_BLOCKED", lost);
        // Still two requests: the blocked key never reached the tunnel.
        Assert.Equal(2, tunnel.Requests.Count);
    }

    [Fact]
    public void SplitDirty_while_connecting_or_connected_on_another_split()
    {
        var settings = new SettingsStore();
        // The apps list is not empty, but with SplitMode "off" the settings still produce split
        // key "off".
        settings.Update(s => s with { SplitMode = "off", SplitApps = [new SplitApp { Path = @"C:\Games\game.exe" }] });
        var vpn = new VpnController(new ApiClient(app.Log), new RecordingTunnel(), settings, app.Log);
        var other = SplitKey.Of(SplitMode.Include, [new AppMatchDto { Kind = AppMatchKind.Folder, Value = @"C:\Games" }]);

        // Dirty means the tunnel is connected or connecting on a split key other than the one the
        // settings produce. A disconnected tunnel is never dirty, whatever its key.
        Assert.False(vpn.SplitDirty(new TunnelStatus { State = TunnelState.Connected, SplitKey = "off" }));
        Assert.True(vpn.SplitDirty(new TunnelStatus { State = TunnelState.Connected, SplitKey = other }));
        Assert.True(vpn.SplitDirty(new TunnelStatus { State = TunnelState.Connecting, SplitKey = other }));
        Assert.False(vpn.SplitDirty(new TunnelStatus { State = TunnelState.Disconnected, SplitKey = other }));
    }

    [Fact]
    public async Task Ping_times_each_reachable_target_and_gives_null_for_the_others()
    {
        // Port 0 lets the OS pick a free port, so the first target has a listener that accepts the
        // probe.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var open = $"127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}";
        var vpn = new VpnController(new ApiClient(app.Log), new RecordingTunnel(), new SettingsStore(), app.Log);

        // The three targets are an open loopback port, loopback port 1 (expected to be closed) and
        // a host under the reserved .invalid domain, which cannot resolve. The result is a JSON
        // object keyed by each target string.
        var times = (await vpn.PingAsync([open, "127.0.0.1:1", "no-such-host.invalid"], None))!.AsObject();
        listener.Stop();
        // A reachable target gets its time in milliseconds, here bounded to 0–3000.
        Assert.InRange(times[open]!.GetValue<int>(), 0, 3000);
        Assert.Null(times["127.0.0.1:1"]);
        Assert.Null(times["no-such-host.invalid"]);
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so a timeout
    /// fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>Records what the controller hands the tunnel and replays statuses to it.</summary>
    private sealed class RecordingTunnel : ITunnel
    {
        /// <summary>
        /// Each ConnectAsync call appends its request here, including calls that are refused.
        /// </summary>
        public List<ConnectRequest> Requests { get; } = [];
        public int Disconnects { get; private set; }
        /// <summary>
        /// Null means accept; any other value is returned as the refusal code.
        /// </summary>
        public string? Refusal { get; set; }
        public void Raise(TunnelStatus status) => StatusChanged?.Invoke(status);

        /// <summary>
        /// The reported status stays Disconnected whatever has been raised, so the controller
        /// reacts only to raised events.
        /// </summary>
        public TunnelStatus Status => TunnelStatus.Disconnected;
        public string Availability => "ok";
        public string EngineVersion => "";
        public event Action<TunnelStatus>? StatusChanged;
        /// <summary>
        /// The empty accessors drop any subscriber, so AvailabilityChanged is never raised.
        /// </summary>
        public event Action? AvailabilityChanged { add { } remove { } }
        public Task<string?> ConnectAsync(ConnectRequest request) { Requests.Add(request); return Task.FromResult(Refusal); }
        public Task DisconnectAsync() { Disconnects++; return Task.CompletedTask; }
        public Task<string> CoreLogAsync(int lines) => Task.FromResult("");
        public Task<string> EngineLogAsync(int lines) => Task.FromResult("");
        public Task ClearLogsAsync() => Task.CompletedTask;
        public void Dispose() { }
    }
}
