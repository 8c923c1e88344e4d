/*
 * A failure the page is shown: a stable code (NETWORK, SESSION_EXPIRED, RATE_LIMITED, …), a
 * message, the HTTP status it came from when there was one, and the server's retry hint.
 */
namespace GalraVio.App.Services;

public sealed class BridgeException(string code, string message, int status = 0, int? retryAfter = null) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    /// <summary>Seconds the server asked the client to wait, if it said.</summary>
    public int? RetryAfter { get; } = retryAfter;
}
