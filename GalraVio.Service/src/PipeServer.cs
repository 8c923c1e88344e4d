/*
 * Serves the window's pipe: NDJSON requests in, one IpcResponse per request out, plus pushed
 * IpcEvents for subscribed clients. The pipe is owned by SYSTEM and open to signed-in users for
 * reading and writing; each client gets its own task and an ordered outgoing queue, so a slow
 * reader never holds up the engine or the update manager that raise the events. An inbound line
 * longer than IpcJson.MaxLineChars ends the connection before anything is parsed.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Tunnel;

namespace GalraVio.Service;

internal sealed class PipeServer : IDisposable
{
    private readonly TunnelEngine _engine;
    private readonly UpdateManager _updates;
    private readonly FileLog _log;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _subscribers; a subscribe reply and every broadcast are queued under it, so a client
    /// never sees an event older than its snapshot.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<PipeClient> _subscribers = [];
    /// <summary>The newest update event broadcast, under _gate.</summary>
    private UpdateProgress? _lastUpdate;

    public PipeServer(TunnelEngine engine, UpdateManager updates, FileLog log)
    {
        _engine = engine;
        _updates = updates;
        _log = log;
        engine.StatusChanged += status => Broadcast(new IpcEvent { Status = status });
        updates.Progress += progress =>
        {
            lock (_gate)
            {
                _lastUpdate = progress;
                Broadcast(new IpcEvent { Event = "update", Update = progress });
            }
        };
    }

    public void Start() => _ = Task.Run(AcceptLoopAsync);

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = NamedPipeServerStreamAcl.Create(OwConstants.PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 0, 0, Security());
                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                var client = new PipeClient(pipe);
                _ = Task.Run(() => ServeAsync(client));
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                pipe?.Dispose();
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                _log.Error("pipe", "accept", ex);
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }
    }

    private static PipeSecurity Security()
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var security = new PipeSecurity();
        security.SetOwner(system);
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    internal async Task ServeAsync(PipeClient client)
    {
        try
        {
            using var reader = new StreamReader(client.Stream, new UTF8Encoding(false), false, 8192, leaveOpen: true);
            var line = new StringBuilder();
            while (await ReadLineAsync(reader, line, _cts.Token).ConfigureAwait(false))
            {
                if (line.Length == 0) continue;
                IpcRequest? request;
                try { request = IpcJson.Deserialize<IpcRequest>(line.ToString()); }
                catch (JsonException) { request = null; }
                if (request is null) client.Send(new IpcResponse { Error = "BAD_REQUEST" });
                else await HandleAsync(request, client).ConfigureAwait(false);
            }
        }
        catch (InvalidDataException) { _log.Warn("pipe", "client line too long; closed"); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_gate) _subscribers.Remove(client);
            client.Dispose();
        }
    }

    /// <summary>Reads one line into <paramref name="line"/>; false at the end of the stream.</summary>
    private static async Task<bool> ReadLineAsync(StreamReader reader, StringBuilder line, CancellationToken ct)
    {
        line.Clear();
        var one = new char[1];
        while (await reader.ReadAsync(one, ct).ConfigureAwait(false) == 1)
        {
            if (one[0] == '\n') return true;
            if (line.Length == IpcJson.MaxLineChars) throw new InvalidDataException("line too long");
            if (one[0] != '\r') line.Append(one[0]);
        }
        return line.Length > 0;
    }

    private async Task HandleAsync(IpcRequest request, PipeClient client)
    {
        var ok = new IpcResponse { Id = request.Id, Ok = true };
        switch (request.Cmd)
        {
            case IpcCommands.Hello:
                client.Send(ok with { ServiceVersion = OwConstants.Version, Features = [IpcFeatures.Update, IpcFeatures.UpdateStatus] });
                break;
            case IpcCommands.Subscribe:
                // Read before _gate: UpdateManager raises Progress under its own lock, and the
                // handler takes _gate. An event raised in between is newer and was kept.
                var snapshot = _updates.Snapshot;
                lock (_gate)
                {
                    if (_lastUpdate is { } last && last.Revision > (snapshot?.Revision ?? 0))
                        snapshot = last with { CloseWindow = false };
                    client.Send(ok with { Status = _engine.Status, Update = snapshot });
                    _subscribers.Add(client);
                }
                break;
            case IpcCommands.Status:
                client.Send(ok with { Status = _engine.Status });
                break;
            case IpcCommands.Connect:
                var error = request.Connect is null ? "BAD_REQUEST" : await _engine.ConnectAsync(request.Connect).ConfigureAwait(false);
                client.Send(ok with { Ok = error is null, Error = error });
                break;
            case IpcCommands.Disconnect:
                await _engine.DisconnectAsync().ConfigureAwait(false);
                client.Send(ok);
                break;
            case IpcCommands.CoreLog:
                client.Send(ok with { Text = FileLog.Tail(_engine.CoreLogPath, request.Lines) });
                break;
            case IpcCommands.ServiceLog:
                client.Send(ok with { Text = FileLog.Tail(_log.FilePath, request.Lines) });
                break;
            case IpcCommands.ClearLogs:
                _log.Clear();
                FileLog.Truncate(_engine.CoreLogPath);
                client.Send(ok);
                break;
            case IpcCommands.UpdateInstall:
                var (sessionId, sid, pid) = UserSession.Caller((NamedPipeServerStream)client.Stream);
                var refused = _updates.Start(sessionId, sid, pid, out var update);
                client.Send(ok with { Ok = refused is null, Error = refused, Update = update });
                break;
            case IpcCommands.UpdateStatus:
                client.Send(ok with { Update = _updates.Snapshot });
                break;
            default:
                client.Send(ok with { Ok = false, Error = "UNKNOWN_COMMAND" });
                break;
        }
    }

    private void Broadcast(IpcEvent ev)
    {
        lock (_gate)
            foreach (var client in _subscribers) client.Send(ev);
    }

    public void Dispose() => _cts.Cancel();
}

/// <summary>One connected window: its stream and the queue of lines still to be written.</summary>
internal sealed class PipeClient : IDisposable
{
    private readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>(new() { SingleReader = true });

    public PipeClient(Stream stream)
    {
        Stream = stream;
        _ = Task.Run(WriteLoopAsync);
    }

    public Stream Stream { get; }

    public void Send<T>(T message) => _outgoing.Writer.TryWrite(IpcJson.Serialize(message) + "\n");

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var line in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                await Stream.WriteAsync(Encoding.UTF8.GetBytes(line)).ConfigureAwait(false);
                await Stream.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _outgoing.Writer.TryComplete();
        Stream.Dispose();
    }
}
