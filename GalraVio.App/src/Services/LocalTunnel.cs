/*
 * The tunnel of a per-user install: a TunnelEngine in this process in system-proxy mode, over the
 * core folder beside the executable. When the tunnel is ready the user's system proxy points at
 * it; when it goes idle the user's own settings come back. It keeps its own engine log and the
 * core log under UserDataDir.
 */
using System.IO;
using GalraVio.Core;
using GalraVio.Core.Ipc;
using GalraVio.Core.Logging;
using GalraVio.Core.Tunnel;

namespace GalraVio.App.Services;

public sealed class LocalTunnel : ITunnel
{
    private readonly FileLog _log;
    private readonly TunnelEngine _engine;

    public LocalTunnel()
    {
        var logs = Path.Combine(OwConstants.UserDataDir, "logs");
        _log = new FileLog(Path.Combine(logs, "engine.log"), 1024 * 1024);
        _engine = new TunnelEngine(_log, new TunnelEngineOptions
        {
            Inbound = CoreInbound.SystemProxy,
            RunDir = Path.Combine(OwConstants.UserDataDir, "run"),
            CoreLogPath = Path.Combine(logs, "core.log"),
            CoreExePath = Path.Combine(AppContext.BaseDirectory, "core", "sing-box.exe"),
            SelfFolders = [AppContext.BaseDirectory],
            OverridesPath = Path.Combine(OwConstants.UserDataDir, "core-overrides.json"),
            OnReady = port => SystemProxy.Set(port, _log),
            OnIdle = () => SystemProxy.Restore(_log),
        });
        _engine.StatusChanged += status => StatusChanged?.Invoke(status);
    }

    public bool Verbose
    {
        get => _log.Verbose;
        set => _log.Verbose = value;
    }

    public TunnelStatus Status => _engine.Status;
    public string Availability => "ok";
    public string EngineVersion => OwConstants.Version;
    public event Action<TunnelStatus>? StatusChanged;
    /// <summary>The in-process engine is always there.</summary>
    public event Action? AvailabilityChanged { add { } remove { } }

    public Task<string?> ConnectAsync(ConnectRequest request) => _engine.ConnectAsync(request);

    public Task DisconnectAsync() => _engine.DisconnectAsync();

    public Task<string> CoreLogAsync(int lines) => Task.FromResult(FileLog.Tail(_engine.CoreLogPath, lines));

    public Task<string> EngineLogAsync(int lines) => Task.FromResult(FileLog.Tail(_log.FilePath, lines));

    public Task ClearLogsAsync()
    {
        _log.Clear();
        FileLog.Truncate(_engine.CoreLogPath);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _engine.Dispose();
        _log.Dispose();
    }
}
