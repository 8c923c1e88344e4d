/*
 * Carries what the tunnel needs to connect: access URLs, profile timing, split routing with
 * per-app match rules, and the ad blocking and logging switches.
 */
using GalraVio.Core.Tunnel;

namespace GalraVio.Core.Ipc;

/// <summary>Правило приложения (match).</summary>
public sealed record AppMatchDto
{
    public AppMatchKind Kind { get; init; }
    public string Value { get; init; } = "";
}

/// <summary>Запрос на подключение.</summary>
public sealed record ConnectRequest
{
    public IReadOnlyList<string> AccessUrls { get; init; } = Array.Empty<string>();
    public long ProfilesFetchedAt { get; init; }
    public long ProfilesExpiresAt { get; init; }
    public long FileId { get; init; }
    public string? Country { get; init; }
    public SplitMode SplitMode { get; init; }
    public IReadOnlyList<AppMatchDto> Apps { get; init; } = Array.Empty<AppMatchDto>();
    /// <summary>
    /// Ad blocking stays on unless the sender sets it to false, because a property missing from the
    /// JSON leaves this initializer in place.
    /// </summary>
    public bool BlockAds { get; init; } = true;
    public bool Verbose { get; init; }
}
