/*
 * Turns JSON messages from the web page into host calls and posts each outcome back through the
 * post callback. HandleAsync parses a request, DispatchAsync picks a handler by method name under
 * a 90-second token, and the result or a caught exception becomes a single reply carrying the
 * request's id. Emit uses the same callback for unsolicited events such as update progress, which
 * have no id. Handlers share the AppHost for settings, session, tunnel, apps, logs and updater.
 * The JSON builders at the end shape both the app.ready snapshot and the replies to individual
 * calls.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using GalraVio.App.Services;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;

namespace GalraVio.App;

/// <summary>JS↔host: {id,method,params} → {id,ok,result|error}.</summary>
internal sealed class Bridge(AppHost host, Action<string> post)
{
    /// <summary>
    /// Events carry "event" and "data" instead of "id" and "ok", which lets the page tell them
    /// apart from replies.
    /// </summary>
    public void Emit(string name, JsonNode? data) =>
        post(new JsonObject { ["event"] = name, ["data"] = data }.ToJsonString());

    public async Task HandleAsync(string json)
    {
        // Declared outside the try so the error reply can still use it. If parsing fails before
        // the id is read, the error goes out with id 0.
        int id = 0;
        try
        {
            var req = JsonNode.Parse(json) as JsonObject;
            // A missing id becomes 0, and a non-numeric id throws. Both cases end in the catch
            // below.
            id = req?["id"]?.GetValue<int>() ?? 0;
            var method = req?["method"]?.GetValue<string>() ?? "";
            var p = req?["params"] as JsonObject ?? new JsonObject();
            var result = await DispatchAsync(method, p);
            post(new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result }.ToJsonString());
        }
        catch (Exception ex)
        {
            // BridgeException keeps its own code, status and retryAfter. A cancellation, which
            // includes the 90-second dispatch timeout, is reported as NETWORK "timeout". Anything
            // else becomes INTERNAL with the exception's message.
            var (code, msg, status, retryAfter) = ex is BridgeException b
                ? (b.Code, b.Message, b.Status, b.RetryAfter)
                : ex is OperationCanceledException
                    ? ("NETWORK", "timeout", 0, null)
                    : ("INTERNAL", ex.Message, 0, null);
            // Only INTERNAL failures are logged. That includes the BridgeExceptions for unknown
            // methods and rejected URLs, because they use that code too.
            if (code == "INTERNAL") host.Log.Error("bridge", "call failed", ex);
            post(new JsonObject
            {
                ["id"] = id, ["ok"] = false,
                ["error"] = new JsonObject { ["code"] = code, ["message"] = msg, ["status"] = status, ["retryAfter"] = retryAfter },
            }.ToJsonString());
        }
    }

    /// <summary>
    /// A missing or null field yields an empty string. A non-string value throws, which is reported
    /// as INTERNAL.
    /// </summary>
    private static string Str(JsonObject p, string name) => p[name]?.GetValue<string>() ?? "";

    private async Task<JsonNode?> DispatchAsync(string method, JsonObject p)
    {
        // One token bounds the whole call and is passed to the host calls that accept it. It is
        // disposed when DispatchAsync returns.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var ct = cts.Token;
        switch (method)
        {
            // --- app.*
            case "app.ready":
                return new JsonObject
                {
                    ["version"] = OwConstants.Version,
                    ["versionCode"] = OwConstants.VersionCode,
                    ["mode"] = InstallMode.Name,
                    ["os"] = Environment.OSVersion.VersionString,
                    ["session"] = SessionJson(),
                    ["settings"] = SettingsJson(),
                    ["vpn"] = host.VpnStatusJson(),
                    ["update"] = UpdateJson(host.Updater.Available),
                    ["updateState"] = UpdateStateJson(host.Updater.CurrentUpdate),
                    ["updateFailed"] = host.UpdateFailedOnStart,
                };
            case "app.openUrl": OpenUrl(Str(p, "url")); return null;
            case "app.copy":
                System.Windows.Clipboard.SetText(Str(p, "text"));
                return null;
            case "app.paste":
                // When the clipboard holds no text the reply is an empty string, not null.
                return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";

            case "app.hide": host.HideWindow(); return null;
            case "app.show": host.ShowWindow(); return null;
            case "app.quit": host.Quit(); return null;

            case "app.setTitle":
                return null;

            case "app.setHostStrings":
                {
                    // Non-string values are dropped. A missing "strings" object stores an empty
                    // dictionary, which replaces any strings saved earlier.
                    var dict = new Dictionary<string, string>();
                    if (p["strings"] is JsonObject so)
                        foreach (var (k, v) in so)
                            if (v is JsonValue jv && jv.TryGetValue<string>(out var s))
                                dict[k] = s;
                    host.Settings.Update(s => s with { HostStrings = dict });
                    return null;
                }

            // --- settings.*
            case "settings.get": return SettingsJson();
            case "settings.set":
                // The reply is the settings as they stand after the patch, so the page can resync
                // from it.
                host.Settings.ApplyPatch(p["patch"] as JsonObject);
                return SettingsJson();

            // --- auth.*
            case "auth.login":
            {
                var lang = Str(p, "language");
                // An empty language falls back to the stored email language.
                var r = await host.Api.LoginAsync(Str(p, "email"),
                    lang is { Length: > 0 } ? lang : host.Settings.Current.EmailLanguage, ct);
                // DeepClone is needed because a JsonNode can belong to only one parent. The values
                // 600 and 60 are used only when the reply omits those fields.
                return new JsonObject
                {
                    ["email"] = r["email"]?.DeepClone() ?? Str(p, "email"),
                    ["expiresIn"] = r["expires_in"]?.DeepClone() ?? 600,
                    ["resendIn"] = r["resend_in"]?.DeepClone() ?? 60,
                };
            }
            case "auth.verify":
            {
                var previous = host.Api.Email;
                var email = await host.Api.VerifyAsync(Str(p, "email"), Str(p, "code"), ct);
                // The comparison ignores case. For example, a first sign-in has a null previous
                // email, so the stored telegram, file and country choices are cleared.
                if (!string.Equals(previous, email, StringComparison.OrdinalIgnoreCase))
                    host.Settings.Update(s => s with { SelectedTelegramId = null, SelectedFileId = null, LastCountry = null });
                host.Log.Info("auth", "logged in");
                return new JsonObject { ["email"] = email };
            }
            case "auth.logout":
                await host.LogoutAsync(); return null;
            case "auth.state": return SessionJson();

            // --- api.request (passthrough)
            case "api.request":
                // The method, path, query and body pass through unchanged. The body is cloned so
                // it can be attached to the outgoing request.
                return await host.Api.RequestAsync(
                    Str(p, "method"), Str(p, "path"),
                    p["query"] as JsonObject,
                    p["body"]?.DeepClone(), ct);

            // --- vpn.*
            case "vpn.status": return host.VpnStatusJson();
            case "vpn.connect":
                // Missing ids are sent as 0.
                await host.Vpn.ConnectAsync(p["fileId"]?.GetValue<long>() ?? 0,
                    p["telegramUserId"]?.GetValue<long>() ?? 0, ct);
                return host.VpnStatusJson();
            case "vpn.disconnect":
                await host.Vpn.DisconnectAsync();
                return host.VpnStatusJson();
            case "vpn.ping":
                return await host.Vpn.PingAsync(p["targets"] as JsonArray, ct);

            // --- apps.*
            case "apps.list":
            {
                var list = await host.Apps.ListAsync();
                return new JsonArray(list.Select(AppJson).ToArray());
            }
            case "apps.browse":
            {
                var strings = Strings.For(host.Settings.Current);
                var dlg = new OpenFileDialog { Title = strings.ChooseExe, Filter = strings.ExeFilter, CheckFileExists = true, Multiselect = false };
                // Closing or cancelling the dialog becomes a CANCELLED error rather than a null
                // result.
                if (dlg.ShowDialog(host.Window) != true)
                    throw new BridgeException("CANCELLED", "cancelled");
                // off the UI thread
                return AppJson(await Task.Run(() => host.Apps.Describe(dlg.FileName)));
            }
            case "apps.icons":
            {
                // Null, empty and repeated entries are removed, and at most 300 paths are kept.
                var paths = (p["paths"] as JsonArray)?.Select(x => x?.GetValue<string>())
                    .Where(x => !string.IsNullOrEmpty(x)).Distinct().Take(300).ToList() ?? new();
                // Icons are read on the thread pool, and each value is stored under its own path.
                var icons = await Task.Run(() => paths.ToDictionary(x => x, host.Apps.Icon));
                var o = new JsonObject();
                foreach (var (k, v) in icons) o[k] = v;
                return o;
            }

            // --- logs.* / diagnostics
            case "logs.get":
                // Defaults to 1000 lines. LogsAsync clamps the count to between 1 and 20000.
                return await LogsAsync(Str(p, "source"), p["lines"]?.GetValue<int>() ?? 1000);
            case "logs.diagnostics":
                return Diagnostics();
            case "logs.clear":
                host.Log.Clear();
                // The local log is cleared first, so it is already empty even if the tunnel call
                // throws.
                await host.Tunnel.ClearLogsAsync();
                return null;
            case "logs.export":
            {
                var strings = Strings.For(host.Settings.Current);
                var dlg = new SaveFileDialog
                {
                    Title = strings.SaveLog,
                    FileName = $"galravio-log-{DateTime.Now:yyyyMMdd-HHmm}.txt",
                    Filter = "Text (*.txt)|*.txt",
                };
                if (dlg.ShowDialog(host.Window) != true) throw new BridgeException("CANCELLED", "cancelled");
                var sb = new System.Text.StringBuilder();
                // The export holds the diagnostics block, then up to 20000 app lines and up to
                // 20000 core lines. It is written as UTF-8 without a byte order mark.
                sb.AppendLine(Diagnostics()).AppendLine();
                sb.AppendLine("==== app ====").AppendLine(await LogsAsync("app", 20000)).AppendLine();
                sb.AppendLine("==== core ====").AppendLine(await LogsAsync("core", 20000));
                await File.WriteAllTextAsync(dlg.FileName, sb.ToString(), new UTF8Encoding(false), ct);
                return dlg.FileName;
            }

            // --- update.*
            case "update.check":
                return UpdateJson(await host.Updater.CheckAsync(ct));
            case "update.install":
            {
                // Progress is queued on the window's dispatcher, so Emit and post run on the UI
                // thread rather than on the thread reporting progress.
                var how = await host.Updater.InstallAsync((got, total) =>
                    host.Window.Dispatcher.BeginInvoke(() =>
                        Emit("update.progress", new JsonObject { ["received"] = got, ["total"] = total })), ct);
                // The quit is delayed 300 ms and not awaited, which gives the reply below time to
                // be posted first. Installer is reported as "installer" and every other outcome as
                // "service".
                if (how == UpdateHow.Installer) _ = Task.Delay(300).ContinueWith(_ => host.Quit());
                return new JsonObject { ["how"] = how == UpdateHow.Installer ? "installer" : "service",
                    ["state"] = UpdateStateJson(host.Updater.CurrentUpdate) };
            }

            default:
                throw new BridgeException("INTERNAL", "unknown method " + method);
        }
    }

    private JsonObject SessionJson() =>
        new() { ["loggedIn"] = host.Api.LoggedIn, ["email"] = host.Api.Email };

    /// <summary>
    /// Shared by app.ready, settings.get and settings.set, so all three use the same serializer
    /// options.
    /// </summary>
    public JsonNode SettingsJson() => JsonSerializer.SerializeToNode(host.Settings.Current, SettingsStore.Json)!;

    public static JsonNode? UpdateJson(UpdateInfo? u) => u is null ? null : new JsonObject
    {
        ["version"] = u.Version, ["versionCode"] = u.VersionCode, ["notes"] = u.Notes, ["mandatory"] = u.Mandatory,
        ["size"] = u.Size,
    };

    public static JsonNode? UpdateStateJson(UpdateProgress? p) => p is null ? null : new JsonObject
    {
        ["stage"] = p.Stage.ToString().ToLowerInvariant(),
        ["versionCode"] = p.VersionCode, ["received"] = p.Received, ["total"] = p.Total, ["error"] = p.Error,
    };

    private static JsonObject AppJson(AppInfo a) => new()
    {
        ["path"] = a.Path, ["name"] = a.Name, ["icon"] = a.Icon,
    };

    /// <summary>
    /// Only https and tg links are opened, and the prefix check ignores case. Any other scheme is
    /// rejected as INTERNAL.
    /// </summary>
    private void OpenUrl(string url)
    {
        // allowlist: tg:// deep links and https only
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("tg://", StringComparison.OrdinalIgnoreCase))
            throw new BridgeException("INTERNAL", "url not allowed");
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch when (url.StartsWith("tg://resolve?domain=", StringComparison.OrdinalIgnoreCase))
        {
            // fall back to the web link for the same chat
            var domain = url["tg://resolve?domain=".Length..].Split('&')[0];
            Process.Start(new ProcessStartInfo("https://t.me/" + Uri.EscapeDataString(domain)) { UseShellExecute = true });
        }
    }

    private async Task<string> LogsAsync(string source, int lines)
    {
        // The core source returns only the core log. A failed fetch gives an empty string instead
        // of an error.
        if (source == "core")
        {
            try { return await host.Tunnel.CoreLogAsync(Math.Clamp(lines, 1, 20000)); }
            catch { return ""; }
        }
        var lim = Math.Clamp(lines, 1, 20000);
        var app = FileLog.Tail(host.Log.FilePath, lim);
        var svc = "";
        // If the engine log can't be read, svc stays empty and only the app tail is returned.
        try { svc = await host.Tunnel.EngineLogAsync(lim); } catch { }
        // merge the two tails by their 23-character timestamp prefix
        var merged = app.Split(Environment.NewLine, StringSplitOptions.None).Select(l => (l, s: "app"))
            .Concat(svc.Split(Environment.NewLine, StringSplitOptions.None).Select(l => (l, s: "svc")))
            .Where(x => x.l.Length > 0)
            .OrderBy(x => x.l.Length >= 23 ? x.l[..23] : "", StringComparer.Ordinal)
            .Select(x => x.l.Length >= 23 ? x.l[..23] + "  " + x.s + x.l[23..] : x.l)
            .TakeLast(lim);
        return string.Join(Environment.NewLine, merged);
    }

    private string Diagnostics()
    {
        var t = host.Tunnel.Status;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"time: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"app: GalraVio VPN for Windows {OwConstants.Version} ({OwConstants.VersionCode})");
        sb.AppendLine($"os: {Environment.OSVersion.VersionString}, {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}");
        sb.AppendLine($"install: {InstallMode.Name}");
        sb.AppendLine($"service: {host.Tunnel.Availability} {host.Tunnel.EngineVersion}");
        sb.AppendLine($"state: {t.State} error={t.ErrorCode ?? "-"} retriable={t.Retriable} attempt={t.Attempt}");
        // The error message is passed through Redactor before it is written out.
        if (t.ErrorMessage is not null) sb.AppendLine($"reason: {Redactor.Redact(t.ErrorMessage)}");
        // Missing values are shown as "-".
        sb.AppendLine($"country: {t.Country ?? "-"} file: {t.FileId?.ToString() ?? "-"} ping: {t.PingMs?.ToString() ?? "-"} ms");
        sb.AppendLine($"traffic: ↑{t.Tx} B ↓{t.Rx} B");
        var s = host.Settings.Current;
        // Append rather than AppendLine, so the block has no trailing newline. The export adds its
        // own separators after it.
        sb.Append($"split: {s.SplitMode} apps={s.SplitApps.Count} blockAds={s.BlockAds} verbose={s.VerboseLog}");
        return sb.ToString();
    }
}
