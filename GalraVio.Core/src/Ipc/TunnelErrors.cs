/*
 * Lists the stable string codes the tunnel reports as its last error, and sorts them into failures
 * worth retrying and failures that are final.
 */
namespace GalraVio.Core.Ipc;

/// <summary>
/// Machine-readable коды последней ошибки туннеля (status.lastError).
/// </summary>
public static class TunnelErrors
{
    /// <summary>
    /// IsRetriable compares against these exact, case-sensitive strings, so null or unknown codes
    /// count as not retriable.
    /// </summary>
    public const string BadKey = "BAD_KEY";
    public const string ProfilesExpired = "PROFILES_EXPIRED";
    public const string ProbeFailed = "PROBE_FAILED";
    public const string ServerUnreachable = "SERVER_UNREACHABLE";
    public const string HandshakeTimeout = "HANDSHAKE_TIMEOUT";
    public const string NoNetwork = "NO_NETWORK";
    /// <summary>
    /// Engine death counts as retriable, while a failed engine start, a missing core or a bad key
    /// does not.
    /// </summary>
    public const string EngineDied = "ENGINE_DIED";
    public const string EngineStartFailed = "ENGINE_START_FAILED";
    public const string CoreMissing = "CORE_MISSING";
    public const string OtherVpnActive = "OTHER_VPN_ACTIVE";
    public const string Internal = "INTERNAL";
    public const string ProxySetFailed = "PROXY_SET_FAILED";

    /// <summary>Ошибка, после которой имеет смысл повторная попытка.</summary>
    public static bool IsRetriable(string? code) => code
        is ProbeFailed or ServerUnreachable or HandshakeTimeout or NoNetwork or EngineDied;
}
