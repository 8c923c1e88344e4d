/*
 * Checks the formats that cross process, network and file boundaries. IPC requests and events must
 * round-trip as single JSON lines. Update manifests must resolve artifact URLs and reject
 * malformed input. The installer version check is run against the Core assembly's own file.
 * Further tests cover FileLog gating, timestamps, rotation and tails, along with Redactor and the
 * UI-language mapping. Each test is self-contained and writes only into its own temporary
 * directory.
 */
using System.Globalization;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Tunnel;
using GalraVio.Core.Updates;

namespace GalraVio.Tests.Core;

public class WireTests
{
    [Fact]
    public void Ipc_request_and_event_round_trip_with_camel_case_enum_text()
    {
        var request = new IpcRequest
        {
            Id = 3, Cmd = IpcCommands.Connect,
            Connect = new ConnectRequest { FileId = 9, SplitMode = SplitMode.Exclude, Apps = [new AppMatchDto { Kind = AppMatchKind.Folder, Value = @"C:\A" }] },
        };
        // The serialized request must be a single line, since one IPC message is one line; enums
        // are written as camel-case strings.
        var line = IpcJson.Serialize(request);
        Assert.Contains("\"splitMode\":\"exclude\"", line);
        Assert.DoesNotContain("\n", line);
        var back = IpcJson.Deserialize<IpcRequest>(line)!;
        Assert.Equal("connect", back.Cmd);
        Assert.Equal(@"C:\A", back.Connect!.Apps[0].Value);
        // BlockAds was never set, yet it comes back true, so the default survives a round trip.
        Assert.True(back.Connect.BlockAds);

        var ev = new IpcEvent { Status = new TunnelStatus { State = TunnelState.Connecting, SplitKey = "off" } };
        var evLine = IpcJson.Serialize(ev);
        Assert.Contains("\"state\":\"connecting\"", evLine);
        // A null PingMs is left out of the JSON entirely.
        Assert.DoesNotContain("pingMs", evLine);
        Assert.Equal(TunnelState.Connecting, IpcJson.Deserialize<IpcEvent>(evLine)!.Status!.State);
    }

    [Fact]
    public void Manifest_resolves_relative_artifacts_against_its_url()
    {
        var sha = new string('a', 64);
        // The $$$ raw string keeps JSON braces literal and interpolates only {{{sha}}}.
        var m = UpdateManifest.Parse($$$"""
            {"versionCode":412,"versionName":"1.4.2","notes":"n","minSupportedCode":400,
             "exe":{"url":"files/setup.exe","size":10,"sha256":"{{{sha}}}"},
             "userExe":{"url":"https://cdn.example/u.exe","size":5,"sha256":"{{{sha}}}"},
             "msi":{"url":"x.msi","size":0,"sha256":"{{{sha}}}"}}
            """, new Uri("https://upd.example/app/windows/updates.json"))!;
        Assert.Equal(412, m.VersionCode);
        Assert.Equal(400, m.MinSupportedCode);
        // A relative artifact URL resolves against the manifest's folder: "files/setup.exe"
        // against ".../windows/updates.json" gives ".../windows/files/setup.exe".
        Assert.Equal("https://upd.example/app/windows/files/setup.exe", m.Exe!.Url.ToString());
        // An absolute URL is kept as is, while the msi entry with size 0 is dropped to null.
        Assert.Equal("https://cdn.example/u.exe", m.UserExe!.Url.ToString());
        Assert.Null(m.Msi);
    }

    /// <summary>
    /// Non-JSON, a top-level array, a missing versionCode and a versionCode sent as a string are
    /// each rejected with null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1]")]
    [InlineData("""{"versionName":"1.4.2"}""")]
    [InlineData("""{"versionCode":"412","versionName":"1.4.2"}""")]
    public void Bad_manifest_gives_null(string json) =>
        Assert.Null(UpdateManifest.Parse(json, new Uri("https://upd.example/u.json")));

    [Fact]
    public void Installer_check_wants_the_product_version_and_code_in_the_version_resource()
    {
        var file = typeof(OwConstants).Assembly.Location;
        // Verify returns null on a match and a non-null result when the product name, version or
        // version code differs from the file's version resource.
        Assert.Null(InstallerCheck.Verify(file, "GalraVio.Core", OwConstants.Version, OwConstants.VersionCode));
        Assert.NotNull(InstallerCheck.Verify(file, OwConstants.ProductName, OwConstants.Version, OwConstants.VersionCode));
        Assert.NotNull(InstallerCheck.Verify(file, "GalraVio.Core", "9.9.9", OwConstants.VersionCode));
        Assert.NotNull(InstallerCheck.Verify(file, "GalraVio.Core", OwConstants.Version, OwConstants.VersionCode + 1));
    }

    [Fact]
    public void FileLog_gates_info_on_verbose_tails_and_rotates()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "app.log");
        // The 300-byte limit is small enough that a handful of lines forces rotation.
        var log = new FileLog(path, 300);
        // Info is dropped until Verbose is set, while Warn is always written.
        log.Info("t", "hidden");
        log.Warn("t", "first");
        log.Verbose = true;
        log.Info("t", "shown");
        var tail = FileLog.Tail(path, 1);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} .*shown$", tail);
        Assert.DoesNotContain("hidden", FileLog.Tail(path, 10));

        // Ten error lines overflow the limit: the old content moves to app.log.1, and the live
        // file stays under 400 bytes. Each error line ends with the exception type and message.
        for (var i = 0; i < 10; i++) log.Error("t", "line " + i, new InvalidOperationException("boom"));
        Assert.True(File.Exists(path + ".1"));
        Assert.True(new FileInfo(path).Length < 400);
        Assert.EndsWith("line 9: InvalidOperationException: boom", FileLog.Tail(path, 1));

        log.Clear();
        // After Clear, and for a file that does not exist, Tail returns an empty string.
        Assert.Equal("", FileLog.Tail(path, 10));
        Assert.Equal("", FileLog.Tail(Path.Combine(dir, "missing.log"), 10));
    }

    [Theory]
    [InlineData("th-TH")]
    [InlineData("fi-FI")]
    public void FileLog_stamps_lines_in_the_gregorian_invariant_format_whatever_the_culture(string culture)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.log");
        var saved = CultureInfo.CurrentCulture;
        // th-TH defaults to the Thai Buddhist calendar, and fi-FI formats times differently from
        // the invariant culture, so culture-driven stamps would fail the exact parse below. The
        // culture is restored in finally.
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try { new FileLog(path, 1 << 20).Warn("t", "line"); }
        finally { CultureInfo.CurrentCulture = saved; }
        // The first 23 characters must parse exactly as the invariant stamp and lie within a
        // minute of local now.
        var stamp = DateTime.ParseExact(FileLog.Tail(path, 1)[..23], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        Assert.InRange(DateTime.Now - stamp, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void Redactor_hides_links_ids_tokens_emails_and_addresses()
    {
        // One string mixes a link, a UUID, a bearer token, an email, an IPv4 address and a
        // 40-character hex run with a file path.
        var text = Redactor.Redact($"{Links.For("srv.example")} id {Links.Uuid} Bearer abc.def user a.b@mail.example at 203.0.113.5 key {new string('f', 40)} in C:\\x\\y");
        Assert.DoesNotContain("srv.example", text);
        Assert.DoesNotContain(Links.Uuid, text);
        Assert.DoesNotContain("abc.def", text);
        Assert.DoesNotContain("a.b@mail.example", text);
        Assert.DoesNotContain("203.0.113.5", text);
        Assert.DoesNotContain("ffff", text);
        // The path is left intact while everything else is hidden.
        Assert.Contains(@"in C:\x\y", text);
    }

    /// <summary>
    /// The cases cover an underscore separator, script-based Chinese tags in any case, the legacy
    /// "iw" for Hebrew, and null for unknown or blank input.
    /// </summary>
    [Theory]
    [InlineData("ru-RU", "ru")]
    [InlineData("zh_TW", "zh-Hant")]
    [InlineData("zh-CN", "zh-Hans")]
    [InlineData("zh-hans", "zh-Hans")]
    [InlineData("iw-IL", "he")]
    [InlineData("xx-YY", null)]
    [InlineData(" ", null)]
    public void MatchUiLanguage_normalises_culture_tags(string tag, string? expected) =>
        Assert.Equal(expected, OwConstants.MatchUiLanguage(tag));
}
