/*
 * Immutable record reporting one step of an app update over IPC.
 */
namespace GalraVio.Core.Ipc;

/// <summary>Прогресс обновления приложения.</summary>
public sealed record UpdateProgress
{
    public UpdateStage Stage { get; init; }
    public long Revision { get; init; }
    public bool CloseWindow { get; init; }
    /// <summary>
    /// Nothing here keeps Received at or below Total, or Total above zero.
    /// </summary>
    public long Received { get; init; }
    public long Total { get; init; }
    public int VersionCode { get; init; }
    public string? Error { get; init; }
}
