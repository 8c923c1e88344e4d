/*
 * Keeps one live pipe connection to the background service and reconnects in a loop. LoopAsync
 * connects, checks the pipe's owner, starts a reader, then sends hello and subscribe before it
 * reports availability as ok. ReadLoopAsync sorts incoming JSON lines into pushed events, which
 * update tunnel status and update progress, and replies, which complete the matching pending call
 * by id. CallAsync writes numbered requests under a write lock and waits on its pending entry;
 * when the pipe drops, every pending call fails with SERVICE_UNAVAILABLE. The connect, disconnect
 * and log methods are thin wrappers over CallAsync.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;

namespace GalraVio.App.Services;

/// <summary>Клиент сервисного канала. Реализует <see cref="ITunnel"/>.</summary>
public sealed class ServiceClient : ITunnel, IDisposable
{
    private readonly FileLog _log;
    private readonly CancellationTokenSource _cts = new();
    private NamedPipeClientStream? _pipe;
    /// <summary>
    /// Outstanding calls keyed by request id; the reader completes and removes entries, while
    /// timeouts and the loop's cleanup remove the rest.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<IpcResponse>> _pending = new();
    /// <summary>
    /// Serializes writes so that two concurrent calls never interleave the bytes of their lines on
    /// the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Incremented atomically before use, so the first request gets id 1.
    /// </summary>
    private int _nextId;

    public TunnelStatus Status => _status;

    /// <summary>Доступность: ok, missing, stopped.</summary>
    public string Availability { get; private set; } = "stopped";

    public string ServiceVersion { get; private set; } = "";
    public string EngineVersion => ServiceVersion;
    public IReadOnlyList<string> Features { get; private set; } = [];

    public event Action<TunnelStatus>? StatusChanged;
    public event Action? AvailabilityChanged;

    private TunnelStatus _status = TunnelStatus.Disconnected;

    private UpdateProgress? _currentUpdate;
    public UpdateProgress? CurrentUpdate => Volatile.Read(ref _currentUpdate);
    public event Action<UpdateProgress>? UpdateProgress;
    public event Action<UpdateProgress>? UpdateStateChanged;

    public ServiceClient(FileLog log)
    {
        _log = log;
        // The loop runs until Dispose cancels _cts; the constructor returns without waiting for a
        // connection.
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var pipe = new NamedPipeClientStream(".", OwConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits up to two seconds; a timeout lands in the catch that reports the service
                // as stopped or missing.
                await pipe.ConnectAsync(2000, _cts.Token);
                // Refuses a pipe whose owner is not LocalSystem and waits five seconds before
                // retrying, rather than the usual two.
                if (!OwnedBySystem(pipe))
                {
                    _log.Error("svc", "pipe owner is not SYSTEM — refusing");
                    pipe.Dispose();
                    SetAvailability("stopped");
                    await Task.Delay(5000, _cts.Token);
                    continue;
                }
                // Set before the hello call, because CallAsync reads _pipe and throws when it is
                // null.
                _pipe = pipe;
                // The reader must already be running, or the hello reply would never complete its
                // pending entry.
                var reader = Task.Run(() => ReadLoopAsync(pipe));
                var hello = await CallAsync(new IpcRequest { Cmd = IpcCommands.Hello }, TimeSpan.FromSeconds(5));
                ServiceVersion = hello.ServiceVersion;
                Features = hello.Features ?? [];
                var sub = await CallAsync(new IpcRequest { Cmd = IpcCommands.Subscribe }, TimeSpan.FromSeconds(5));
                SetAvailability("ok");
                if (sub.Status is not null) SetStatus(sub.Status);
                _log.Info("svc", $"connected to service {ServiceVersion}");
                // Holds this iteration until the reader ends, when the pipe closes; availability
                // drops, the finally block then cleans up and the loop retries.
                await reader;
                SetAvailability(IsInstalled() ? "stopped" : "missing");
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is System.TimeoutException or IOException
                or OperationCanceledException or UnauthorizedAccessException)
            {
                // служба не установлена или не отвечает
                SetAvailability(IsInstalled() ? "stopped" : "missing");
            }
            catch (Exception ex)
            {
                // Any other failure is logged before availability is reset to stopped or missing.
                _log.Error("svc", "loop", ex);
                SetAvailability(IsInstalled() ? "stopped" : "missing");
            }
            finally
            {
                // Clearing _pipe first makes new CallAsync attempts fail at once instead of
                // writing to a disposed stream.
                var p = _pipe; _pipe = null;
                try { p?.Dispose(); } catch { }
                // Fails every waiting caller together instead of leaving each to its own timeout.
                foreach (var (_, tcs) in _pending)
                    tcs.TrySetException(new BridgeException("SERVICE_UNAVAILABLE", "pipe closed"));
                _pending.Clear();
            }
            // Two-second pause between attempts; cancellation during the pause ends the loop.
            try { await Task.Delay(2000, _cts.Token); } catch { break; }
        }
    }

    /// <summary>Пайп создан службой из-под SYSTEM — после подключения убеждаемся владельцем</summary>
    private static bool OwnedBySystem(NamedPipeClientStream pipe)
    {
        try
        {
            // Reads the owner SID from the pipe's security descriptor; any error while reading it
            // counts as not owned by SYSTEM.
            var sid = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return sid is not null && sid.IsWellKnown(WellKnownSidType.LocalSystemSid);
        }
        catch { return false; }
    }

    /// <summary>Установлена ли служба GalraVioVPN (для отличия missing/stopped)</summary>
    private static bool IsInstalled()
    {
        // Reading Status throws when no service of that name exists, so reaching return true means
        // it is installed.
        try { using var sc = new ServiceController(OwConstants.ServiceName); _ = sc.Status; return true; }
        catch { return false; }
    }

    private async Task ReadLoopAsync(NamedPipeClientStream pipe)
    {
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 8192, leaveOpen: true);
        // Highest update revision seen on this connection; it starts again at 0 for each new pipe.
        long updateRevision = 0;
        while (pipe.IsConnected && !_cts.IsCancellationRequested)
        {
            // A null line means the service closed its end, which ends the reader.
            var line = await reader.ReadLineAsync(_cts.Token);
            if (line is null) break;
            if (line.Length == 0) continue;
            try
            {
                // Lines with an "event" property are pushed notifications carrying no id; all
                // other lines are treated as replies.
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.TryGetProperty("event", out _))
                {
                    var ev = IpcJson.Deserialize<IpcEvent>(line);
                    if (ev?.Status is not null) SetStatus(ev.Status);
                    if (ev?.Update is { } evUpdate)
                    {
                        ApplyUpdateState(evUpdate, ref updateRevision);
                        try { UpdateProgress?.Invoke(evUpdate); }
                        catch (Exception ex) { _log.Error("svc", "update handler", ex); }
                    }
                    continue;
                }
                var resp = IpcJson.Deserialize<IpcResponse>(line);
                if (resp is not null)
                {
                    // A reply applies update state when it carries one, or when its features
                    // include updateStatus, in which case a null update can clear the current one.
                    if (resp.Update is not null || (resp.Features?.Contains(IpcFeatures.UpdateStatus) ?? false))
                        ApplyUpdateState(resp.Update, ref updateRevision);
                    // Replies whose id is no longer pending, such as one arriving after a timeout,
                    // are dropped.
                    if (_pending.TryRemove(resp.Id, out var tcs)) tcs.TrySetResult(resp);
                }
            }
            catch (Exception ex) { _log.Warn("svc", "bad line: " + ex.Message); }
        }
    }

    private void SetStatus(TunnelStatus s)
    {
        // Handlers run on whichever thread-pool thread calls this, so UI handlers must marshal to
        // their own thread.
        _status = s;
        try { StatusChanged?.Invoke(s); }
        catch (Exception ex) { _log.Error("svc", "status handler", ex); }
    }

    private void SetAvailability(string a)
    {
        // Raises the event only on a change; any state other than ok also forces the status to
        // Disconnected.
        if (Availability == a) return;
        Availability = a;
        if (a != "ok") SetStatus(TunnelStatus.Disconnected);
        try { AvailabilityChanged?.Invoke(); } catch { }
    }

    public async Task<IpcResponse> CallAsync(IpcRequest request, TimeSpan? timeout = null)
    {
        var pipe = _pipe; // снимок: READ LOOP в finally мог обнулить поле между проверкой и WriteAsync
        if (pipe is null) throw new BridgeException("SERVICE_UNAVAILABLE", "service is not connected");
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so completing a call from the reader does not run the
        // caller's code on the reader loop.
        var tcs = new TaskCompletionSource<IpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        // Each request is one UTF-8 JSON line with its id stamped in through `with`; the reader
        // matches the reply by that id.
        var bytes = Encoding.UTF8.GetBytes(IpcJson.Serialize(request with { Id = id }) + "\n");
        await _writeLock.WaitAsync();
        try { await pipe.WriteAsync(bytes); await pipe.FlushAsync(); }
        catch (IOException ex) { _pending.TryRemove(id, out _); throw new BridgeException("SERVICE_UNAVAILABLE", ex.Message); }
        finally { _writeLock.Release(); }
        // The default wait is 30 seconds; on timeout the entry is removed so that a late reply is
        // ignored.
        try { return await tcs.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(30)); }
        catch (System.TimeoutException) { _pending.TryRemove(id, out _); throw new BridgeException("SERVICE_UNAVAILABLE", "service timeout"); }
    }

    public async Task<string?> ConnectAsync(ConnectRequest request)
    {
        var r = await CallAsync(new IpcRequest { Cmd = IpcCommands.Connect, Connect = request });
        // Returns null on success, otherwise the service's error code, or INTERNAL when none is
        // given.
        return r.Ok ? null : r.Error ?? TunnelErrors.Internal;
    }

    public async Task DisconnectAsync()
    {
        // Does nothing unless connected, so disconnecting while the service is down does not
        // throw.
        if (Availability != "ok") return;
        await CallAsync(new IpcRequest { Cmd = IpcCommands.Disconnect });
    }

    /// <summary>Лог ядра для окна «Логи»; пустая строка, если служба недоступна</summary>
    public async Task<string> CoreLogAsync(int lines)
    {
        if (Availability != "ok") return "";
        var r = await CallAsync(new IpcRequest { Cmd = IpcCommands.CoreLog, Lines = lines });
        return r.Text ?? "";
    }
    /// <summary>Лог службы для окна «Логи»; пустая строка, если служба недоступна</summary>
    public async Task<string> EngineLogAsync(int lines)
    {
        if (Availability != "ok") return "";
        var r = await CallAsync(new IpcRequest { Cmd = IpcCommands.ServiceLog, Lines = lines });
        return r.Text ?? "";
    }
    public async Task ClearLogsAsync()
    {
        if (Availability != "ok") return;
        await CallAsync(new IpcRequest { Cmd = IpcCommands.ClearLogs });
    }

    public void Dispose()
    {
        // Cancelling ends the loop and the reader; disposing the pipe interrupts any read or write
        // in progress.
        _cts.Cancel();
        try { _pipe?.Dispose(); } catch { }
    }

    /// <summary>
    /// Takes an update only if its revision is newer than the last one seen; an update without a
    /// positive revision, or a null, is taken only while no revisioned update has been seen.
    /// Example: after revision 5, revision 4 or a null is ignored and revision 6 is applied.
    /// </summary>
    private void ApplyUpdateState(UpdateProgress? update, ref long updateRevision)
    {
        if (update is not null && update.Revision > 0)
        {
            if (update.Revision <= updateRevision) return;
            updateRevision = update.Revision;
        }
        else if (updateRevision != 0)
            return;
        // Swaps atomically and raises UpdateStateChanged only when the reference changed; a null
        // update reaches handlers as null.
        if (Interlocked.Exchange(ref _currentUpdate, update) != update)
        {
            try { UpdateStateChanged?.Invoke(update!); }
            catch (Exception ex) { _log.Error("svc", "update state handler", ex); }
        }
    }
}
