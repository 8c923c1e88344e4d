/*
 * Defines the tunnel and update state values, the wire strings for commands and features, and the
 * snapshot record the service pushes to the interface. Every snapshot property is init-only, so a
 * change means building a new record rather than editing one.
 */
using System.Text.Json.Serialization;

namespace GalraVio.Core.Ipc;

/// <summary>
/// IpcJson writes these as camelCase strings, so Connecting travels as "connecting", and renaming a
/// member changes the text the other side reads.
/// </summary>
public enum TunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Error,
}

public enum UpdateStage
{
    Downloading,
    Installing,
    Failed,
    Completed,
}

/// <summary>
/// The string values, not the field names, are what appear in messages, so both sides must use the
/// same text.
/// </summary>
public static class IpcCommands
{
    public const string Hello = "hello";
    public const string Status = "status";
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string Subscribe = "subscribe";
    public const string CoreLog = "coreLog";
    public const string ServiceLog = "serviceLog";
    public const string ClearLogs = "clearLogs";
    public const string UpdateInstall = "updateInstall";
    public const string UpdateStatus = "updateStatus";
}

public static class IpcFeatures
{
    public const string Update = "update";
    /// <summary>
    /// Same text as IpcCommands.UpdateStatus, although the two classes hold separate name sets.
    /// </summary>
    public const string UpdateStatus = "updateStatus";
}

/// <summary>
/// One full snapshot of tunnel state. Pushed as events, tiny, idempotent — the
/// UI renders directly off these and never has to reconcile deltas. We send the
/// whole thing on every change deliberately: it's a few hundred bytes, changes
/// at most ~1/sec, and it makes the UI trivially crash-resumable (just show the
/// latest one).
/// </summary>
public sealed record TunnelStatus
{
    public TunnelState State { get; init; } = TunnelState.Disconnected;
    public long? Since { get; init; }                 // unix ms when the current up/down run started
    public long? FileId { get; init; }                // which profile we're actually on
    public string? Country { get; init; }             // drives the flag
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public bool Retriable { get; init; }
    public bool ProfilesExhausted { get; init; }
    public bool WasConnected { get; init; }
    /// <summary>
    /// These counters default to zero and are non-nullable, so they are always written, even when
    /// disconnected, because IpcJson drops only null members.
    /// </summary>
    public long Rx { get; init; }
    public long Tx { get; init; }
    public long RxRate { get; init; }
    public long TxRate { get; init; }
    /// <summary>
    /// Null is left out of the JSON line, so an unknown ping reads back as null, not zero.
    /// </summary>
    public int? PingMs { get; init; }
    /// <summary>Which app-split configuration this connection was built
    /// with — an app-split change forces a reconnect instead of being
    /// reported as connected while still running the old split.</summary>
    public string SplitKey { get; init; }
    /// <summary>Which connect attempt the supervisor has
    /// reached, for "این فایل کانفیگ در دسترس نیست – تلاش X از Y". Only ever
    /// changes mid-connect; once it finishes, this field goes back to zero.</summary>
    public int Attempt { get; init; }

    /// <summary>
    /// Equal by value to a freshly constructed record, with SplitKey left null and therefore absent
    /// from its serialized form.
    /// </summary>
    public static TunnelStatus Disconnected { get; } = new TunnelStatus();
}
