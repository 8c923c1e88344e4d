/*
 * Wraps one IPC event that carries either a tunnel status or an update progress payload.
 */
using GalraVio.Core.Tunnel;

namespace GalraVio.Core.Ipc;

/// <summary>Событие IPC: статус туннеля или прогресс обновления.</summary>
public sealed record IpcEvent
{
    /// <summary>
    /// Defaults to "status" when the sender leaves it unset.
    /// </summary>
    public string Event { get; init; } = "status";
    public TunnelStatus? Status { get; init; }
    public UpdateProgress? Update { get; init; }
}
