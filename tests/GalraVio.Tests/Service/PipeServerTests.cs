/*
 * Drives the service's pipe server over a loopback TCP pair, writing newline-terminated JSON
 * requests and reading newline-terminated JSON lines back, with replies matched by Id. The
 * constructor wires a FileLog, a system-proxy TunnelEngine and a PipeServer, then starts serving
 * the accepted end without awaiting it, so the server runs beside each test. After Subscribe,
 * pushed events share the stream with replies and can arrive first.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Tunnel;
using GalraVio.Service;

namespace GalraVio.Tests.Service;

/// <summary>
/// Requests as the service's pipe server handles them. A loopback socket stands in for the named
/// pipe itself, whose ACL exists on Windows only.
/// </summary>
public sealed class PipeServerTests : IDisposable
{
    private readonly FileLog _log;
    private readonly TunnelEngine _engine;
    private readonly Stream _client;
    private readonly StreamReader _reader;

    public PipeServerTests()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // 1 << 20 is 1,048,576, the log's size limit; the Warn entry written next is the tail that
        // the ServiceLog check expects.
        _log = new FileLog(Path.Combine(dir, "service.log"), 1 << 20);
        _log.Warn("service", "start");
        _engine = new TunnelEngine(_log, new TunnelEngineOptions
        {
            Inbound = CoreInbound.SystemProxy,
            RunDir = Path.Combine(dir, "run"),
            CoreLogPath = Path.Combine(dir, "core.log"),
            CoreExePath = Path.Combine(AppContext.BaseDirectory, "core", "sing-box.exe"),
        });
        var server = new PipeServer(_engine, new UpdateManager(_log), _log);

        // Port 0 lets the OS choose a free port, which the client reads back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        // The discarded task keeps serving in the background; stopping the listener afterwards
        // leaves the accepted connection open.
        _ = server.ServeAsync(new PipeClient(listener.AcceptTcpClient().GetStream()));
        listener.Stop();
        _client = client.GetStream();
        _reader = new StreamReader(_client, Encoding.UTF8);
    }

    private async Task<string?> Ask(IpcRequest request)
    {
        await _client.WriteAsync(Encoding.UTF8.GetBytes(IpcJson.Serialize(request) + "\n"));
        // The 10-second WaitAsync makes a server that never answers fail the test instead of
        // hanging it; null means the stream was closed.
        return await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    private async Task<IpcResponse> Call(IpcRequest request) => IpcJson.Deserialize<IpcResponse>((await Ask(request))!)!;

    [Fact]
    public async Task Answers_hello_status_logs_and_unknown_commands_by_id()
    {
        var hello = await Call(new IpcRequest { Id = 1, Cmd = IpcCommands.Hello });
        Assert.Equal((1, true, OwConstants.Version), (hello.Id, hello.Ok, hello.ServiceVersion));
        Assert.Equal(["update", "updateStatus"], hello.Features);

        var status = await Call(new IpcRequest { Id = 2, Cmd = IpcCommands.Status });
        Assert.Equal(TunnelState.Disconnected, status.Status!.State);

        var serviceLog = await Call(new IpcRequest { Id = 3, Cmd = IpcCommands.ServiceLog, Lines = 5 });
        Assert.EndsWith("[service] start", serviceLog.Text);

        await Call(new IpcRequest { Id = 4, Cmd = IpcCommands.ClearLogs });
        Assert.Equal("", (await Call(new IpcRequest { Id = 5, Cmd = IpcCommands.ServiceLog, Lines = 5 })).Text);

        var unknown = await Call(new IpcRequest { Id = 6, Cmd = "reboot" });
        Assert.Equal((6, false), (unknown.Id, unknown.Ok));
    }

    [Fact]
    public async Task Subscriber_gets_the_snapshot_then_engine_events_and_connect_errors()
    {
        var snapshot = await Call(new IpcRequest { Id = 1, Cmd = IpcCommands.Subscribe });
        Assert.True(snapshot.Ok);
        Assert.Equal(TunnelState.Disconnected, snapshot.Status!.State);

        var connect = await Call(new IpcRequest { Id = 2, Cmd = IpcCommands.Connect, Connect = new ConnectRequest { AccessUrls = ["vless://junk"] } });
        Assert.Equal((false, "BAD_KEY"), (connect.Ok, connect.Error));

        // Once subscribed, Disconnect causes a pushed status event written before its reply, so
        // the first line parses as IpcEvent and the next as the response with Id 3.
        var pushed = IpcJson.Deserialize<IpcEvent>((await Ask(new IpcRequest { Id = 3, Cmd = IpcCommands.Disconnect }))!)!;
        Assert.Equal(("status", TunnelState.Disconnected), (pushed.Event, pushed.Status!.State));
        Assert.Equal(3, IpcJson.Deserialize<IpcResponse>((await _reader.ReadLineAsync())!)!.Id);
    }

    [Fact]
    public async Task An_overlong_line_closes_the_connection_unanswered()
    {
        // One character over MaxLineChars must make the server close without replying, which
        // ReadLineAsync reports as null.
        await _client.WriteAsync(Encoding.UTF8.GetBytes(new string('x', IpcJson.MaxLineChars + 1) + "\n"));
        Assert.Null(await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    public void Dispose()
    {
        _client.Dispose();
        _engine.Dispose();
    }
}
