/*
 * The tunnel as the window sees it: the service's (ServiceClient) for machine-wide installs, or
 * an in-process engine (LocalTunnel) for per-user installs.
 */
using GalraVio.Core.Ipc;

namespace GalraVio.App.Services;

public interface ITunnel : IDisposable
{
    TunnelStatus Status { get; }
    /// <summary>ok, missing or stopped.</summary>
    string Availability { get; }
    string EngineVersion { get; }
    event Action<TunnelStatus>? StatusChanged;
    event Action? AvailabilityChanged;
    /// <summary>null once the connect has started, else the error code.</summary>
    Task<string?> ConnectAsync(ConnectRequest request);
    Task DisconnectAsync();
    Task<string> CoreLogAsync(int lines);
    Task<string> EngineLogAsync(int lines);
    Task ClearLogsAsync();
}
