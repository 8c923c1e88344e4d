/*
 * Calls the backend over one shared HttpClient and keeps a bearer session that survives restarts
 * through _store. LoginAsync asks for an emailed code and falls back to registration, and
 * VerifyAsync turns the code into a Session. Every later call goes through SendAsync. SendAsync
 * refreshes early when the access token is near expiry and refreshes once after a 401. It retries
 * a GET once on a short server-requested wait and maps status codes to coded BridgeExceptions. All
 * changes to _session pass through SetSession, and Expired clears it and raises SessionExpired.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalraVio.Core;
using GalraVio.Core.Logging;

namespace GalraVio.App.Services;

/// <summary>
/// The client's own backend: email-code login + bearer sessions; secrets never reach
/// the UI. Refresh before expiry, one transparent retry on 401, SESSION_EXPIRED when
/// the session is gone.
/// </summary>
public sealed partial class ApiClient
{
    /// <summary>
    /// These paths are matched by prefix in SendAsync. They go out without a bearer token and skip
    /// both the early refresh and the 401 refresh.
    /// </summary>
    private static readonly string[] PublicPaths =
        { "auth/register", "auth/login", "auth/verify", "auth/refresh" };
    /// <summary>
    /// A token with 4 minutes left is refreshed before the request is sent, and one with 6 minutes
    /// left is not.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private readonly HttpClient _http;
    private readonly FileLog _log;
    /// <summary>
    /// Holds the persisted copy of the session, which the constructor reads back on start.
    /// </summary>
    private readonly SecureFile<Session> _store = new("session.dat", "session", 1);
    /// <summary>
    /// Lets only one refresh POST run at a time. Callers queued behind it compare tokens and skip a
    /// redundant refresh.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Null when logged out. It is read without the lock and only ever replaced as a whole.
    /// </summary>
    private Session? _session;

    public ApiClient(FileLog log)
    {
        _log = log;
        var handler = new SocketsHttpHandler
        {
            // Per-user mode goes direct, bypassing the system proxy.
            UseProxy = !InstallMode.PerUser,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        };
        // The base address ends in a slash, so relative paths such as "auth/login" are appended to
        // it rather than replacing its last segment.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("GALRAVIO_API_URL") ?? OwConstants.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.Add("X-Client-Type", "desktop");
        _http.DefaultRequestHeaders.Add("X-App-Version", OwConstants.AppVersionHeader);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "GalraVioVPN-Windows/" + OwConstants.Version);
        // A stored session that reads as invalid is dropped in memory only, so LoggedIn starts
        // false while the file stays unchanged.
        _session = _store.Read();
        if (_session is { IsValid: false }) _session = null;
    }

    public bool LoggedIn => _session?.IsValid == true;
    public string? Email => _session?.Email;

    /// <summary>Fired (possibly off the UI thread) when the session dies — re-login needed.</summary>
    public event Action? SessionExpired;

    /// <summary>
    /// Asks the backend to mail a code. A 404 means the email is unknown, so the code registers it
    /// instead. If registration says the email already exists, it tries login once more. Returns
    /// the response object, or an empty one when the body is null or not an object.
    /// </summary>
    public async Task<JsonObject> LoginAsync(string email, string language,
        CancellationToken ct)
    {
        var body = new JsonObject { ["email"] = email.Trim(), ["language"] = language };
        try
        {
            return await SendAsync(HttpMethod.Post, "auth/login", null, body, ct)
                as JsonObject ?? new JsonObject();
        }
        catch (BridgeException ex) when (ex.Status == 404)
        {
            // User doesn't exist → register creates it and mails the first code;
            // 400 "already registered" means it lost the race to an existing email.
            try
            {
                return await SendAsync(HttpMethod.Post, "auth/register", null, body.DeepClone(), ct)
                    as JsonObject ?? new JsonObject();
            }
            catch (BridgeException ex2) when (ex2.Status == 400 &&
                ex2.Message.Contains("already", StringComparison.OrdinalIgnoreCase))
            {
                return await SendAsync(HttpMethod.Post, "auth/login", null, body.DeepClone(), ct)
                    as JsonObject ?? new JsonObject();
            }
        }
    }

    /// <summary>
    /// Exchanges the code for tokens. A 400 or 401 becomes WRONG_CODE with the server's message and
    /// status, and a response missing either token is a SERVER error. Returns the response's email,
    /// or the trimmed input when none is sent.
    /// </summary>
    public async Task<string> VerifyAsync(string email, string code, CancellationToken ct)
    {
        JsonNode resp;
        try
        {
            resp = await SendAsync(HttpMethod.Post, "auth/verify", null,
                new JsonObject { ["email"] = email.Trim(), ["code"] = code.Trim() }, ct);
        }
        catch (BridgeException ex) when (ex.Status is 400 or 401)
        {
            throw new BridgeException("WRONG_CODE", ex.Message, ex.Status);
        }
        var session = SessionFrom(resp, email.Trim())
            ?? throw new BridgeException("SERVER", "verify: no tokens");
        SetSession(session);
        return session.Email;
    }

    public async Task LogoutAsync()
    {
        // The server call is made only while a session is valid and is capped at five seconds. Any
        // failure is swallowed, so the local session is cleared in every case.
        if (LoggedIn)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await SendAsync(HttpMethod.Post, "auth/logout", null, null, cts.Token);
            }
            catch { /* best-effort — local session is cleared regardless */ }
        }
        SetSession(null);
    }

    /// <summary>
    /// Keeps memory and the stored file in step. Passing null clears both.
    /// </summary>
    private void SetSession(Session? s)
    {
        _session = s;
        _store.Write(s);
    }

    /// <summary>
    /// Returns null unless the response is an object with non-empty access and refresh tokens.
    /// expires_in is in seconds and defaults to 86400. For example, expires_in 3600 sets
    /// AccessExpiresAt to now in Unix milliseconds plus 3,600,000.
    /// </summary>
    private static Session? SessionFrom(JsonNode? resp, string fallbackEmail)
    {
        if (resp is not JsonObject o) return null;
        var access = o["access_token"]?.GetValue<string>() ?? "";
        var refresh = o["refresh_token"]?.GetValue<string>() ?? "";
        if (access.Length == 0 || refresh.Length == 0) return null;
        var expiresIn = o["expires_in"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 86400L;
        return new Session
        {
            AccessToken = access,
            RefreshToken = refresh,
            Email = o["email"]?.GetValue<string>() ?? fallbackEmail,
            AccessExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + expiresIn * 1000,
        };
    }

    // ---- request/auth pipeline ---------------------------------------------

    /// <summary>Generic entry: validated path and HTTP method.</summary>
    public Task<JsonNode?> RequestAsync(string method, string path, JsonObject? query, JsonNode? body,
        CancellationToken ct)
    {
        // The path must start with a letter, digit, underscore or hyphen and contain only those
        // plus slash and dot. It must have no ".." and at most 200 characters. So "users/me"
        // passes, while "/users" and "a/../b" are rejected before any request.
        if (!SafePath().IsMatch(path) || path.Contains("..") || path.Length > 200)
            throw new BridgeException("INTERNAL", "bad path");
        // Method names are case-insensitive, and anything outside these five is rejected.
        var m = method.ToUpperInvariant() switch
        {
            "GET" => HttpMethod.Get,
            "POST" => HttpMethod.Post,
            "PUT" => HttpMethod.Put,
            "DELETE" => HttpMethod.Delete,
            "PATCH" => HttpMethod.Patch,
            _ => throw new BridgeException("INTERNAL", "bad method"),
        };
        return SendAsync(m, path, query, body, ct);
    }

    [GeneratedRegex(@"^[A-Za-z0-9_\-][A-Za-z0-9/_.\-]*$")]
    private static partial Regex SafePath();

    public async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonObject? query,
        JsonNode? body, CancellationToken ct)
    {
        // A leading slash would resolve from the host root and drop the base path. It is stripped
        // before the PublicPaths check too.
        if (path.StartsWith('/')) path = path.TrimStart('/');
        var publicPath = PublicPaths.Any(p => path.StartsWith(p, StringComparison.Ordinal));
        if (!publicPath)
        {
            var s = _session;
            if (s is null)
                throw Expired("not-logged-in");
            // Refreshes ahead of time when less than RefreshMargin remains, already expired tokens
            // included, so most requests avoid a 401 round trip.
            if (s.AccessExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    < RefreshMargin.TotalMilliseconds)
                await RefreshAsync(null, ct);
        }
        var url = BuildUrl(path, query);
        // retried allows one GET retry on 429 or 5xx, and refreshed allows one refresh on 401. The
        // loop therefore sends at most three times.
        var retried = false;
        var refreshed = false;
        while (true)
        {
            // The token is read on every pass so that a resend after RefreshAsync carries the
            // rotated token.
            var token = publicPath ? null : _session?.AccessToken;
            HttpResponseMessage resp;
            try
            {
                using var req = new HttpRequestMessage(method, url);
                if (token is not null)
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body is not null)
                    req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                resp = await _http.SendAsync(req, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Connection failures and HttpClient timeouts become NETWORK. When the caller's
                // own token was cancelled, the exception propagates unchanged.
                _log.Warn("api", "request transient: " + ex.GetType().Name);
                throw new BridgeException("NETWORK", ex.Message);
            }
            using (resp)
            {
                var status = (int)resp.StatusCode;
                var text = await resp.Content.ReadAsStringAsync(ct);
                // Only GETs are repeated, and only when the server asks for less than five
                // seconds. For example, Retry-After: 0 waits one second, while Retry-After: 10 or
                // no hint falls through to the status mapping below.
                if (!retried && method == HttpMethod.Get &&
                    (status == 429 || status >= 500) && RetryAfterSeconds(resp, text) is { } after && after < 5)
                {
                    retried = true;
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(after, 1)), ct);
                    continue;
                }
                // Passes the token that was just rejected, so RefreshAsync skips the POST if
                // another caller has already rotated it.
                if (status is 401 && !publicPath && !refreshed && LoggedIn)
                {
                    refreshed = true;
                    await RefreshAsync(token, ct);
                    continue;
                }
                // This is reached after a refresh was already tried, or with no valid session. A
                // public path's 401 is the server refusing that call and falls through with its text.
                if (status is 401 && !publicPath)
                    throw Expired("401 after refresh");
                if (status is 403 or 451)
                    throw new BridgeException("APP_BLOCKED", ErrorText(text) ?? "blocked", status);
                // Carry the backend's human message (e.g. FastAPI `{"detail":"..."}`) instead of
                // one flat code for every 400.
                if (status == 400)
                    throw new BridgeException("BAD_REQUEST", ErrorText(text) ?? "bad request", status);
                if (status == 404)
                    throw new BridgeException("NOT_FOUND", ErrorText(text) ?? "not found", status);
                if (status is 409 or 422)
                    throw new BridgeException("SERVER", ErrorText(text) ?? $"http {status}", status);
                if (status == 429)
                    throw new BridgeException("RATE_LIMITED", ErrorText(text) ?? "rate limited", status,
                        RetryAfterSeconds(resp, text));
                // A 5xx GET whose single retry also failed ends up here as NETWORK, without the
                // body text.
                if (status >= 500 || status == 408)
                    throw new BridgeException("NETWORK", $"http {status}", status);
                if (status is < 200 or >= 300)
                    throw new BridgeException("SERVER", ErrorText(text) ?? $"http {status}", status);
                // A success with an empty or non-JSON body yields null rather than an error.
                if (text.Length == 0) return null;
                try { return JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { return null; }
            }
        }
    }

    /// <summary>One POST /auth/refresh (single-flight); rotates into the store. Only the
    /// backend refusing (401/403) expires the session.</summary>
    private async Task RefreshAsync(string? staleToken, CancellationToken ct)
    {
        // Waiting honours ct, and the finally block releases the lock whatever the outcome.
        await _refreshLock.WaitAsync(ct);
        try
        {
            var cur = _session ?? throw Expired("no session");
            // staleToken is null for the early refresh, which always sends the POST.
            if (staleToken is not null && cur.AccessToken != staleToken)
                return; // another caller refreshed meanwhile
            HttpResponseMessage resp;
            try
            {
                // Sent directly rather than through SendAsync, so it carries no bearer header and
                // does not re-enter the refresh logic.
                using var req = new HttpRequestMessage(HttpMethod.Post, "auth/refresh")
                {
                    Content = new StringContent(
                        new JsonObject { ["refresh_token"] = cur.RefreshToken }.ToJsonString(),
                        Encoding.UTF8, "application/json"),
                };
                resp = await _http.SendAsync(req, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                _log.Warn("api", "refresh transient: " + ex.GetType().Name);
                throw new BridgeException("NETWORK", "refresh: " + ex.Message);
            }
            using (resp)
            {
                var status = (int)resp.StatusCode;
                var text = await resp.Content.ReadAsStringAsync(ct);
                // Only a refusal here ends the session. Any other failure keeps it for a later
                // attempt.
                if (status is 401 or 403)
                    throw Expired($"refresh {status}");
                if (!resp.IsSuccessStatusCode)
                    throw new BridgeException(status >= 500 ? "NETWORK" : "SERVER", $"refresh {status}", status);
                Session? session = null;
                try { session = SessionFrom(JsonNode.Parse(text), cur.Email); }
                catch (System.Text.Json.JsonException) { }
                if (session is null)
                    throw new BridgeException("SERVER", "refresh: empty tokens");
                // The rotated tokens replace the old session in memory and in the store.
                SetSession(session with { Email = string.IsNullOrEmpty(session.Email) ? cur.Email : session.Email });
                _log.Info("api", "token refreshed");
            }
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// Clears the session, notifies subscribers and returns the exception for the caller to throw.
    /// A throwing handler is ignored.
    /// </summary>
    private BridgeException Expired(string why)
    {
        _log.Warn("api", "session expired: " + why);
        SetSession(null);
        try { SessionExpired?.Invoke(); } catch { /* subscriber must not break the pipeline */ }
        return new BridgeException("SESSION_EXPIRED", why, 401);
    }

    /// <summary>
    /// Null values are skipped. Strings are used as is and other values as their JSON text, all
    /// URL-escaped. For example, {"q":"a b","n":2,"x":null} gives "path?q=a%20b&amp;n=2".
    /// </summary>
    private static string BuildUrl(string path, JsonObject? query)
    {
        if (query is null || query.Count == 0) return path;
        var parts = new List<string>();
        foreach (var (k, v) in query)
        {
            if (v is null) continue;
            var value = v is JsonValue jv && jv.TryGetValue<string>(out var sv) ? sv
                : v.ToJsonString();
            parts.Add(Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(value));
        }
        return parts.Count == 0 ? path : path + "?" + string.Join("&", parts);
    }

    /// <summary>FastAPI {"detail":"..."} or {"detail":[{msg}]} or {"error":..}.</summary>
    private static string? ErrorText(string text)
    {
        // Tries detail as a string, then a validation list joined as "loc.path: msg", then error
        // or message. For example, [{"loc":["body","email"],"msg":"bad"}] gives "body.email: bad".
        // JSON that is not an object yields null, and other unmatched bodies return the raw text
        // cut to 300 characters.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject o) return null;
            if (o["detail"] is JsonValue dv && dv.TryGetValue<string>(out var d)) return d;
            if (o["detail"] is JsonArray da)
                return string.Join("; ", da.Select(x =>
                    (string.Join(".", x?["loc"] is JsonArray loc ? loc.Select(l => l?.ToString()) : Array.Empty<string?>()) + ": " + x?["msg"])));
            foreach (var key in new[] { "error", "message" })
                if (o[key] is JsonValue kv && kv.TryGetValue<string>(out var s) && s.Length > 0) return s;
        }
        catch (System.Text.Json.JsonException) { }
        return text.Length <= 300 ? text : text[..300];
    }

    [GeneratedRegex(@"wait\s+(\d+)\s+sec", RegexOptions.IgnoreCase)]
    private static partial Regex WaitSeconds();

    /// <summary>
    /// Tries a Retry-After delta rounded up, then a Retry-After date clamped to at least one
    /// second, then a "wait N sec" phrase in the body. Returns null when none of these is present.
    /// </summary>
    private static int? RetryAfterSeconds(HttpResponseMessage resp, string message)
    {
        if (resp.Headers.RetryAfter is { Delta: { } d }) return (int)Math.Ceiling(d.TotalSeconds);
        if (resp.Headers.RetryAfter is { Date: { } date })
            return Math.Max(1, (int)(date - DateTimeOffset.UtcNow).TotalSeconds);
        var m = WaitSeconds().Match(message);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }
}
