/*
 * Connects the tunnel to the user's chosen subscription file. A connect takes the key's profiles
 * from the encrypted cache while they are still usable, else fetches the key from the backend,
 * builds the ConnectRequest from the profiles and the split settings, and hands it to the
 * tunnel. Profiles are valid for at most two minutes and the engine re-checks them before every
 * reconnect, so while a connection is wanted the key watch fetches fresh ones whenever the tunnel
 * gives up with PROFILES_EXPIRED; a key found lost then raises KeyLost and disconnects.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Tunnel;
using GalraVio.Core.Vless;

namespace GalraVio.App.Services;

public sealed class VpnController
{
    private const int MaxPingTargets = 32;
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(3);

    private readonly ApiClient _api;
    private readonly ITunnel _tunnel;
    private readonly SettingsStore _settings;
    private readonly FileLog _log;
    private readonly SubscriptionProfileCache _cache;
    /// <summary>The file and Telegram id the user wants connected, or null after a disconnect.</summary>
    private (long FileId, long TelegramUserId)? _wanted;
    private int _refreshing;

    /// <summary>Raised with the key's error code when a wanted connection's key is found lost.</summary>
    public event Action<string>? KeyLost;

    public VpnController(ApiClient api, ITunnel tunnel, SettingsStore settings, FileLog log)
    {
        _api = api;
        _tunnel = tunnel;
        _settings = settings;
        _log = log;
        _cache = new SubscriptionProfileCache(log);
    }

    public async Task ConnectAsync(long fileId, long telegramUserId, CancellationToken ct)
    {
        if (fileId <= 0 || telegramUserId <= 0) throw new BridgeException("BAD_REQUEST", "no subscription file chosen");
        var email = _api.Email ?? throw new BridgeException("SESSION_EXPIRED", "not logged in", 401);
        var profile = _cache.Read(email, telegramUserId, fileId) ?? await FetchAsync(email, fileId, telegramUserId, ct);
        _wanted = (fileId, telegramUserId);
        await StartTunnelAsync(profile);
        _settings.Update(s => s with { SelectedFileId = fileId, SelectedTelegramId = telegramUserId, LastCountry = profile.Country });
    }

    public Task DisconnectAsync()
    {
        _wanted = null;
        return _tunnel.DisconnectAsync();
    }

    public void ForgetCache() => _cache.Delete();

    private async Task<KeyCache> FetchAsync(string email, long fileId, long telegramUserId, CancellationToken ct)
    {
        var key = await _api.SendAsync(HttpMethod.Get, "vpn/key",
            new JsonObject { ["file_id"] = fileId, ["telegram_user_id"] = telegramUserId }, null, ct);
        var profiles = KeyProfiles.FromApi(key, DateTimeOffset.UtcNow);
        if (profiles.Status != KeyProfileStatus.Ready)
        {
            if (profiles.Status is KeyProfileStatus.ReissueRequired or KeyProfileStatus.Inactive or KeyProfileStatus.Blocked)
                _cache.DeleteIfMatches(email, telegramUserId, fileId);
            var code = "KEY_" + JsonNamingPolicy.SnakeCaseUpper.ConvertName(profiles.Status.ToString());
            _log.Warn("vpn", $"key for file {fileId} is not ready: {code}");
            throw new BridgeException(code, "the key is not ready");
        }
        var entry = new KeyCache
        {
            Email = email, TelegramUserId = telegramUserId, FileId = fileId,
            Country = KeyProfiles.ReadString(key?["country"]) ?? "",
            AccessUrls = profiles.Urls, FetchedAt = profiles.FetchedAt, ExpiresAt = profiles.ExpiresAt,
        };
        _cache.Write(entry);
        return entry;
    }

    private async Task StartTunnelAsync(KeyCache profile)
    {
        var s = _settings.Current;
        var error = await _tunnel.ConnectAsync(new ConnectRequest
        {
            AccessUrls = profile.AccessUrls,
            ProfilesFetchedAt = profile.FetchedAt,
            ProfilesExpiresAt = profile.ExpiresAt,
            FileId = profile.FileId,
            Country = profile.Country,
            SplitMode = SplitModes.Parse(s.SplitMode),
            Apps = SplitApps(s),
            BlockAds = s.BlockAds,
            Verbose = s.VerboseLog,
        });
        if (error != null) throw new BridgeException(error, "the tunnel refused the connection");
    }

    private static List<AppMatchDto> SplitApps(AppSettings s) => s.SplitApps
        .Select(a => AppMatcher.ForExe(a.Path)).OfType<AppMatch>()
        .Select(m => new AppMatchDto { Kind = m.Kind, Value = m.Value }).ToList();

    /// <summary>True while a connection runs on split settings other than the current ones.</summary>
    public bool SplitDirty(TunnelStatus status)
    {
        var s = _settings.Current;
        return status.State is TunnelState.Connected or TunnelState.Connecting
            && status.SplitKey != SplitKey.Of(SplitModes.Parse(s.SplitMode), SplitApps(s));
    }

    public void StartKeyWatch() => _tunnel.StatusChanged += status =>
    {
        if (status is { State: TunnelState.Error, ErrorCode: TunnelErrors.ProfilesExpired } && _wanted is { } wanted
            && Interlocked.Exchange(ref _refreshing, 1) == 0)
            _ = Task.Run(() => RenewAsync(wanted.FileId, wanted.TelegramUserId));
    };

    private async Task RenewAsync(long fileId, long telegramUserId)
    {
        try
        {
            _log.Info("vpn", "profiles expired; fetching fresh ones");
            await StartTunnelAsync(await FetchAsync(_api.Email ?? "", fileId, telegramUserId, CancellationToken.None));
        }
        catch (BridgeException ex) when (ex.Code is "KEY_REISSUE_REQUIRED" or "KEY_INACTIVE" or "KEY_BLOCKED")
        {
            KeyLost?.Invoke(ex.Code);
            await DisconnectAsync();
        }
        catch (BridgeException ex)
        {
            _log.Warn("vpn", $"profile renewal failed: {ex.Code}");
        }
        finally { Volatile.Write(ref _refreshing, 0); }
    }

    /// <summary>TCP connect time in ms to each <c>host</c> or <c>host:port</c> (443 by default), or null.</summary>
    public async Task<JsonNode?> PingAsync(JsonArray? targets, CancellationToken ct)
    {
        var list = (targets ?? []).Select(t => t?.GetValue<string>()).OfType<string>().Distinct().Take(MaxPingTargets).ToList();
        var times = await Task.WhenAll(list.Select(t => PingOneAsync(t, ct)));
        var result = new JsonObject();
        for (var i = 0; i < list.Count; i++) result[list[i]] = times[i];
        return result;
    }

    private static async Task<int?> PingOneAsync(string target, CancellationToken ct)
    {
        var colon = target.LastIndexOf(':');
        var (host, port) = colon > 0 && int.TryParse(target[(colon + 1)..], out var p) ? (target[..colon], p) : (target, 443);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(PingTimeout);
        try
        {
            using var tcp = new TcpClient();
            var watch = Stopwatch.StartNew();
            await tcp.ConnectAsync(host.Trim('[', ']'), port, timeout.Token);
            return (int)watch.ElapsedMilliseconds;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException) { return null; }
    }
}
