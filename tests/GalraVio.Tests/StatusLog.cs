/*
 * Collects published TunnelStatus values under a lock and lets WaitFor poll copied snapshots until
 * one matches a predicate.
 */
using GalraVio.Core.Ipc;

namespace GalraVio.Tests;

/// <summary>Collects published tunnel statuses and waits for one that fits.</summary>
internal sealed class StatusLog
{
    private readonly List<TunnelStatus> _seen = [];

    public void Add(TunnelStatus status) { lock (_seen) _seen.Add(status); }

    public List<TunnelStatus> Seen { get { lock (_seen) return [.. _seen]; } }

    public async Task<TunnelStatus> WaitFor(Func<TunnelStatus, bool> fits, int seconds = 30)
    {
        // Each round sleeps 100 ms, so seconds * 10 rounds span the timeout; the default 30 gives
        // 300 checks before throwing.
        for (var waited = 0; waited < seconds * 10; waited++)
        {
            if (Seen.FirstOrDefault(fits) is { } hit) return hit;
            await Task.Delay(100);
        }
        throw new TimeoutException("no fitting status among: " + string.Join(", ", Seen.Select(s => $"{s.State}/{s.ErrorCode}/{s.ErrorMessage}")));
    }
}
