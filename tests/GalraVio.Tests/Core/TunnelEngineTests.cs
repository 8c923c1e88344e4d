/*
 * Drives TunnelEngine end to end with the real core executables found in the "core" folder beside
 * the test assembly. The Engine helper gives each engine its own temporary directory holding the
 * run folder, core log and engine log. It subscribes a StatusLog to the engine so tests can wait
 * on the sequence of states. Tests check three things: what ConnectAsync returns synchronously,
 * the statuses raised afterwards, and the config.json that the engine writes and removes in the
 * run folder. Traffic through the system-proxy port is checked as well. The failure cases point
 * CoreExePath at folders with no cores, empty files, or a script that exits at once.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Tunnel;

namespace GalraVio.Tests.Core;

public class TunnelEngineTests
{
    private static readonly string Cores = Path.Combine(AppContext.BaseDirectory, "core");

    /// <summary>
    /// The profile window runs from fetchedAgo seconds in the past to expiresIn seconds ahead. The
    /// defaults give now-5 to now+110, a 115-second window with now inside it.
    /// </summary>
    private static ConnectRequest Request(string url, long fetchedAgo = 5, long expiresIn = 110, string app = @"C:\Games")
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new ConnectRequest
        {
            AccessUrls = [url], ProfilesFetchedAt = now - fetchedAgo, ProfilesExpiresAt = now + expiresIn,
            FileId = 9, Country = "DE", SplitMode = SplitMode.Exclude,
            Apps = [new AppMatchDto { Kind = AppMatchKind.Folder, Value = app }],
        };
    }

    private static (TunnelEngine Engine, StatusLog Log, string RunDir) Engine(string coreDir, Action<int>? ready = null, Action? idle = null)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The second argument is the FileLog size limit, 1 << 20 = 1 MiB. The core exe path is
        // derived from coreDir, which is how the failure tests swap in broken cores.
        var engine = new TunnelEngine(new FileLog(Path.Combine(dir, "engine.log"), 1 << 20), new TunnelEngineOptions
        {
            Inbound = CoreInbound.SystemProxy,
            RunDir = Path.Combine(dir, "run"),
            CoreLogPath = Path.Combine(dir, "logs", "core.log"),
            CoreExePath = Path.Combine(coreDir, "sing-box.exe"),
            OnReady = ready,
            OnIdle = idle,
        });
        var log = new StatusLog();
        engine.StatusChanged += log.Add;
        return (engine, log, Path.Combine(dir, "run"));
    }

    [Fact]
    public async Task Connects_through_the_cores_carries_traffic_and_disconnects()
    {
        int? readyPort = null;
        var idled = false;
        // OnReady receives the proxy port once the engine is up, and OnIdle fires after the
        // session ends; both are recorded for assertions.
        var (engine, log, runDir) = Engine(Cores, port => readyPort = port, () => idled = true);
        using var _ = engine;

        // Null means the request was accepted; the session then proceeds in the background and
        // reports through statuses.
        Assert.Null(await engine.ConnectAsync(Request(Links.For("127.0.0.1"))));
        var connected = await log.WaitFor(s => s.State == TunnelState.Connected);
        Assert.Equal(TunnelState.Connecting, log.Seen[0].State);
        Assert.NotNull(connected.PingMs);
        Assert.Equal(9, connected.FileId);
        Assert.Equal("DE", connected.Country);
        Assert.Equal(SplitKey.Of(SplitMode.Exclude, [new AppMatchDto { Kind = AppMatchKind.Folder, Value = @"C:\Games" }]), connected.SplitKey);
        var config = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(runDir, "config.json")))!;
        // The port handed to OnReady is the listen_port of the proxy-in inbound in the generated
        // config.
        Assert.Equal(config["inbounds"]!.AsArray().Single(i => i!["tag"]!.GetValue<string>() == "proxy-in")!["listen_port"]!.GetValue<int>(), readyPort);
        // A second wait for non-zero Tx and Rx shows that traffic counters are reported while
        // connected.
        await log.WaitFor(s => s.State == TunnelState.Connected && s.Tx > 0 && s.Rx > 0);
        // The client sends an absolute-form URL, but the server reads "GET /x", so the request has
        // crossed the proxy and reached the server in origin form.
        Assert.Equal("GET /x HTTP/1.1 -> hello", await GetThroughProxy(readyPort!.Value));

        await engine.DisconnectAsync();
        // Disconnecting reports Disconnecting then Disconnected, calls OnIdle, and deletes the
        // generated config.json.
        Assert.Equal([TunnelState.Disconnecting, TunnelState.Disconnected], log.Seen.TakeLast(2).Select(s => s.State));
        Assert.True(idled);
        Assert.False(File.Exists(Path.Combine(runDir, "config.json")));
    }

    /// <summary>An absolute-form request through the proxy port to a server on 127.0.0.1:
    /// its request line as the server read it, and the reply's body.</summary>
    private static async Task<string> GetThroughProxy(int proxyPort)
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        // The fake server reads one request line and answers with a fixed 5-byte body.
        var served = Task.Run(async () =>
        {
            using var peer = await server.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            var requestLine = await new StreamReader(stream).ReadLineAsync();
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello"u8.ToArray());
            return requestLine;
        });
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxyPort);
        var proxy = client.GetStream();
        await proxy.WriteAsync(Encoding.ASCII.GetBytes($"GET http://127.0.0.1:{port}/x HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n\r\n"));
        // ReadToEnd finishes only when the proxied connection closes; the 20-second cap keeps a
        // hung proxy from hanging the test.
        var reply = await new StreamReader(proxy).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20));
        server.Stop();
        // The body starts 4 characters after the first blank line; for "...\r\n\r\nhello" this
        // gives "hello".
        return $"{await served} -> {reply[(reply.IndexOf("\r\n\r\n") + 4)..]}";
    }

    [Fact]
    public async Task Bad_requests_are_refused_before_a_session_starts()
    {
        var (engine, log, _) = Engine(Cores);
        using var _engine = engine;
        // An unparsable link is refused synchronously as BAD_KEY.
        Assert.Equal("BAD_KEY", await engine.ConnectAsync(Request("vless://junk")));
        // Seventeen otherwise valid links in one request are also refused as BAD_KEY.
        Assert.Equal("BAD_KEY", await engine.ConnectAsync(Request(Links.For("127.0.0.1")) with
            { AccessUrls = Enumerable.Range(0, 17).Select(i => Links.For($"10.0.0.{i}")).ToArray() }));
        // A window from 300 seconds ago to 200 seconds ago lies entirely in the past, so the
        // request is refused as PROFILES_EXPIRED.
        Assert.Equal("PROFILES_EXPIRED", await engine.ConnectAsync(Request(Links.For("127.0.0.1"), fetchedAgo: 300, expiresIn: -200)));
        // A rule whose folder is the drive root C:\ is refused as BAD_REQUEST.
        Assert.Equal("BAD_REQUEST", await engine.ConnectAsync(Request(Links.For("127.0.0.1"), app: @"C:\")));
        // No status is raised for any refused request, so no session started.
        Assert.Empty(log.Seen);
    }

    [Fact]
    public async Task Missing_or_broken_cores_end_in_an_error_without_retrying()
    {
        var missing = Engine(Path.Combine(Path.GetTempPath(), "no-such-core-dir"));
        using (missing.Engine)
        {
            // With no core folder, the connect is still accepted, and the failure shows up only as
            // an Error status.
            Assert.Null(await missing.Engine.ConnectAsync(Request(Links.For("127.0.0.1"))));
            var error = await missing.Log.WaitFor(s => s.State == TunnelState.Error, 10);
            Assert.Equal("CORE_MISSING", error.ErrorCode);
            // CORE_MISSING is reported as not retriable.
            Assert.False(error.Retriable);
        }

        var unstartable = Directory.CreateTempSubdirectory().FullName;
        // Zero-byte files exist but cannot be started as programs.
        File.WriteAllText(Path.Combine(unstartable, "sing-box.exe"), "");
        File.WriteAllText(Path.Combine(unstartable, "xray.exe"), "");
        var exiting = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(Cores, "xray.exe"), Path.Combine(exiting, "xray.exe"));
        // This folder gets a real xray.exe next to a sing-box.exe that is a shell script writing a
        // fatal line to stderr and exiting with status 1. The Unix mode bits mark the script
        // readable and executable for its owner.
        File.WriteAllText(Path.Combine(exiting, "sing-box.exe"), "#!/bin/sh\necho 'FATAL start service' >&2\nexit 1\n");
        File.SetUnixFileMode(Path.Combine(exiting, "sing-box.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

        foreach (var dir in new[] { unstartable, exiting })
        {
            var broken = Engine(dir);
            using (broken.Engine)
            {
                Assert.Null(await broken.Engine.ConnectAsync(Request(Links.For("127.0.0.1"))));
                var error = await broken.Log.WaitFor(s => s.State == TunnelState.Error, 20);
                Assert.Equal("ENGINE_START_FAILED", error.ErrorCode);
                // A core that fails to start ends with ENGINE_START_FAILED and ProfilesExhausted
                // set, and nothing further is tried.
                Assert.True(error.ProfilesExhausted);
                // For the core that exits, its stderr text is carried into the error message.
                if (dir == exiting) Assert.Contains("FATAL start service", error.ErrorMessage);
            }
        }
    }
}
