/*
 * The Windows service GalraVioVPN. On start it opens the service log, builds the TUN-mode tunnel
 * engine over the core folder beside this executable, resumes an update that a restart
 * interrupted, and starts the pipe server that the window talks to. A power resume nudges the
 * engine; stopping disposes everything.
 */
using System.ServiceProcess;
using GalraVio.Core;
using GalraVio.Core.Logging;
using GalraVio.Core.Tunnel;

namespace GalraVio.Service;

internal static class Program
{
    private static void Main() => ServiceBase.Run(new VpnService());
}

internal sealed class VpnService : ServiceBase
{
    private FileLog? _log;
    private TunnelEngine? _engine;
    private PipeServer? _server;

    public VpnService()
    {
        ServiceName = OwConstants.ServiceName;
        CanHandlePowerEvent = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        _log = new FileLog(Path.Combine(OwConstants.ServiceLogDir, "service.log"), 1024 * 1024);
        _log.Warn("service", $"start {OwConstants.Version} ({OwConstants.VersionCode})");
        var baseDir = AppContext.BaseDirectory;
        _engine = new TunnelEngine(_log, new TunnelEngineOptions
        {
            Inbound = CoreInbound.Tun,
            RunDir = Path.Combine(OwConstants.ServiceDataDir, "run"),
            CoreLogPath = Path.Combine(OwConstants.ServiceLogDir, "core.log"),
            CoreExePath = Path.Combine(baseDir, "core", "sing-box.exe"),
            SelfFolders = [baseDir],
            OverridesPath = Path.Combine(OwConstants.ServiceDataDir, "core-overrides.json"),
        });
        var updates = new UpdateManager(_log);
        updates.ResumeAfterRestart();
        _server = new PipeServer(_engine, updates, _log);
        _server.Start();
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        if (powerStatus is PowerBroadcastStatus.ResumeSuspend or PowerBroadcastStatus.ResumeAutomatic)
            _engine?.OnResume();
        return true;
    }

    protected override void OnShutdown() => OnStop();

    protected override void OnStop()
    {
        _server?.Dispose();
        _engine?.Dispose();
        _log?.Warn("service", "stop");
        _log?.Dispose();
    }
}
