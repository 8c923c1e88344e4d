/*
 * The signed-in user's bearer session: the tokens, the e-mail it belongs to and when the access
 * token expires (Unix milliseconds). It is valid while both tokens are present; an expired access
 * token is renewed with the refresh token.
 */
using System.Text.Json.Serialization;

namespace GalraVio.App.Services;

public sealed record Session
{
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public string Email { get; init; } = "";
    public long AccessExpiresAt { get; init; }

    [JsonIgnore]
    public bool IsValid => AccessToken.Length > 0 && RefreshToken.Length > 0;
}
