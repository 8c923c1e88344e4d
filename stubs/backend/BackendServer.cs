/*
 * Stand-in for the product's backend and sign-in service, which are not available here. A small
 * HTTP server at /api/v1/ on 127.0.0.1 keeping everything in memory:
 *   auth/login     known e-mail: "mails" a 6-digit code; unknown: 404; again within 60 s: 429
 *   auth/register  new e-mail: creates the user with two subscription files and mails a code;
 *                  known: 400 "already registered"
 *   auth/verify    right code: access and refresh tokens, expires_in, email; wrong: 400
 *   auth/refresh   known refresh token: rotates both tokens; unknown: 401
 *   auth/logout    forgets the session's tokens
 *   vpn/files      (bearer) the user's files: file_id, telegram_user_id, country, name
 *   vpn/key        (bearer, file_id and telegram_user_id) a busy key whose profiles were fetched
 *                  now and expire in 120 s, with vless:// XHTTP+TLS links to the server address
 * "Mailing" writes the code to the console and keeps it in MailedCodes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GalraVio.Backend;

public sealed class BackendServer : IDisposable
{
    private sealed record VpnFile(long FileId, long TelegramUserId, string Country, string Name)
    {
        public string KeyStatus { get; set; } = "ready";
        public string Uuid { get; } = Guid.NewGuid().ToString();
    }

    private sealed record User(string Email, List<VpnFile> Files);

    private readonly HttpListener _listener = new();
    private readonly string _vpnServer;
    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _codeSentAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _accessTokens = [];
    private readonly Dictionary<string, string> _refreshTokens = [];
    private long _nextFileId = 100;

    public BackendServer(int port, string vpnServer = "127.0.0.1")
    {
        BaseUrl = $"http://127.0.0.1:{port}/api/v1/";
        _vpnServer = vpnServer;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public string BaseUrl { get; }

    /// <summary>The last code mailed to each e-mail address.</summary>
    public ConcurrentDictionary<string, string> MailedCodes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    /// <summary>Ends every access token, as their expiry would; refresh tokens stay valid.</summary>
    public void ExpireAccessTokens()
    {
        lock (_gate) _accessTokens.Clear();
    }

    /// <summary>Ends every session, as a sign-out on another device would.</summary>
    public void RevokeSessions()
    {
        lock (_gate) { _accessTokens.Clear(); _refreshTokens.Clear(); }
    }

    /// <summary>Sets what vpn/key reports for a file: ready, reissue_required, pending, inactive, blocked…</summary>
    public void SetKeyStatus(long fileId, string status)
    {
        lock (_gate) Files().Single(f => f.FileId == fileId).KeyStatus = status;
    }

    private IEnumerable<VpnFile> Files() => _users.Values.SelectMany(u => u.Files);

    private async Task Serve(HttpListenerContext context)
    {
        var (status, body, retryAfter) = (404, (JsonNode?)new JsonObject { ["detail"] = "not found" }, (int?)null);
        try
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            JsonObject? input = null;
            if (request.HasEntityBody)
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    input = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject;
            string? Field(string name) => input?[name]?.GetValue<string>()?.Trim();
            var bearer = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") ? auth[7..] : "";
            lock (_gate)
            {
                (status, body, retryAfter) = (request.HttpMethod, path) switch
                {
                    ("POST", "/api/v1/auth/login") => Login(Field("email") ?? ""),
                    ("POST", "/api/v1/auth/register") => Register(Field("email") ?? ""),
                    ("POST", "/api/v1/auth/verify") => Verify(Field("email") ?? "", Field("code") ?? ""),
                    ("POST", "/api/v1/auth/refresh") => Refresh(Field("refresh_token") ?? ""),
                    ("POST", "/api/v1/auth/logout") => Logout(bearer),
                    ("GET", "/api/v1/vpn/files") => WithUser(bearer, FilesOf),
                    ("GET", "/api/v1/vpn/key") => WithUser(bearer, user => Key(user, request.QueryString["file_id"], request.QueryString["telegram_user_id"])),
                    _ => (status, body, retryAfter),
                };
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            (status, body) = (400, new JsonObject { ["detail"] = "bad request body" });
        }
        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = "application/json";
        if (retryAfter is { } wait) response.AddHeader("Retry-After", wait.ToString());
        var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "{}");
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private static (int, JsonNode?, int?) Error(int status, string detail) => (status, new JsonObject { ["detail"] = detail }, null);

    private (int, JsonNode?, int?) Login(string email)
    {
        if (!_users.ContainsKey(email)) return Error(404, "user not found");
        if (_codeSentAt.TryGetValue(email, out var sent) && DateTimeOffset.UtcNow - sent < TimeSpan.FromSeconds(60))
        {
            var wait = 60 - (int)(DateTimeOffset.UtcNow - sent).TotalSeconds;
            return (429, new JsonObject { ["detail"] = $"too many requests, wait {wait} sec" }, wait);
        }
        return MailCode(email);
    }

    private (int, JsonNode?, int?) Register(string email)
    {
        if (!email.Contains('@')) return Error(422, "invalid email");
        if (_users.ContainsKey(email)) return Error(400, "already registered");
        var telegramUserId = 7_000_000 + _users.Count;
        _users[email] = new User(email, [
            new VpnFile(++_nextFileId, telegramUserId, "DE", "Germany"),
            new VpnFile(++_nextFileId, telegramUserId, "NL", "Netherlands"),
        ]);
        return MailCode(email);
    }

    private (int, JsonNode?, int?) MailCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        MailedCodes[email] = code;
        _codeSentAt[email] = DateTimeOffset.UtcNow;
        Console.WriteLine($"mail to {email}: your code is {code}");
        return (200, new JsonObject { ["email"] = email, ["expires_in"] = 600, ["resend_in"] = 60 }, null);
    }

    private (int, JsonNode?, int?) Verify(string email, string code)
    {
        if (!MailedCodes.TryGetValue(email, out var mailed) || mailed != code) return Error(400, "wrong code");
        MailedCodes.TryRemove(email, out _);
        return Tokens(email);
    }

    private (int, JsonNode?, int?) Tokens(string email)
    {
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _accessTokens[access] = email;
        _refreshTokens[refresh] = email;
        return (200, new JsonObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600, ["email"] = email,
        }, null);
    }

    private (int, JsonNode?, int?) Refresh(string refreshToken)
    {
        if (!_refreshTokens.Remove(refreshToken, out var email)) return Error(401, "invalid refresh token");
        foreach (var old in _accessTokens.Where(t => t.Value == email).Select(t => t.Key).ToList()) _accessTokens.Remove(old);
        return Tokens(email);
    }

    private (int, JsonNode?, int?) Logout(string bearer)
    {
        if (_accessTokens.Remove(bearer, out var email))
            foreach (var refresh in _refreshTokens.Where(t => t.Value == email).Select(t => t.Key).ToList()) _refreshTokens.Remove(refresh);
        return (200, new JsonObject(), null);
    }

    private (int, JsonNode?, int?) WithUser(string bearer, Func<User, (int, JsonNode?, int?)> handler) =>
        _accessTokens.TryGetValue(bearer, out var email) ? handler(_users[email]) : Error(401, "not authenticated");

    private static (int, JsonNode?, int?) FilesOf(User user) => (200, new JsonArray(user.Files.Select(f => (JsonNode)new JsonObject
    {
        ["file_id"] = f.FileId, ["telegram_user_id"] = f.TelegramUserId, ["country"] = f.Country, ["name"] = f.Name,
    }).ToArray()), null);

    private (int, JsonNode?, int?) Key(User user, string? fileId, string? telegramUserId)
    {
        var file = user.Files.FirstOrDefault(f => f.FileId.ToString() == fileId && f.TelegramUserId.ToString() == telegramUserId);
        if (file is null) return Error(404, "no such file");
        if (file.KeyStatus != "ready") return (200, new JsonObject { ["profile_status"] = file.KeyStatus }, null);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var link = $"vless://{file.Uuid}@{_vpnServer}:443?type=xhttp&security=tls&sni=edge.{file.Country.ToLowerInvariant()}.example" +
                   $"&fp=chrome&path=%2F{file.FileId}&mode=auto&alpn=h2#{Uri.EscapeDataString(Flag(file.Country) + " " + file.Name)}";
        return (200, new JsonObject
        {
            ["profile_status"] = "ready", ["status"] = "busy", ["profile_source"] = "subscription",
            ["profiles_fetched_at"] = now, ["profiles_expires_at"] = now + 120,
            ["access_urls"] = new JsonArray(link), ["country"] = file.Country,
        }, null);
    }

    private static string Flag(string country) =>
        string.Concat(country.Select(c => char.ConvertFromUtf32(0x1F1E6 + char.ToUpperInvariant(c) - 'A')));

    public void Dispose() => _listener.Close();
}
