/*
 * One command line from the window to the service, and the service's one reply to it, matched by
 * Id. IpcCommands names the commands; the reply carries only what its command answers.
 */
namespace GalraVio.Core.Ipc;

public sealed record IpcRequest
{
    public int Id { get; init; }
    public string Cmd { get; init; } = "";
    public ConnectRequest? Connect { get; init; }
    /// <summary>How many log lines coreLog and serviceLog return.</summary>
    public int Lines { get; init; }
}

public sealed record IpcResponse
{
    public int Id { get; init; }
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string ServiceVersion { get; init; } = "";
    public IReadOnlyList<string>? Features { get; init; }
    public TunnelStatus? Status { get; init; }
    public UpdateProgress? Update { get; init; }
    public string? Text { get; init; }
}
