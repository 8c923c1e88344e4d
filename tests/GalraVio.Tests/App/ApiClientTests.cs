using System.Text.Json.Nodes;
using GalraVio.App.Services;

namespace GalraVio.Tests.App;

[Collection("App")]
public class ApiClientTests(AppFixture app)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Unknown_email_registers_signs_in_and_calls_with_the_bearer()
    {
        var api = new ApiClient(app.Log);
        var login = await api.LoginAsync("  New.User@mail.example ", "en", None);
        Assert.Equal(60, login["resend_in"]!.GetValue<int>());
        Assert.False(api.LoggedIn);

        // The lowercase key still finds the code because MailedCodes compares keys ignoring case;
        // the two files, DE and NL, are the ones registration creates.
        Assert.Equal("New.User@mail.example", await api.VerifyAsync("New.User@mail.example", app.Backend.MailedCodes["new.user@mail.example"], None));
        Assert.True(api.LoggedIn);
        var files = await AppFixture.FilesAsync(api);
        Assert.Equal(["DE", "NL"], files.Select(f => f!["country"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Wrong_code_is_refused_as_WRONG_CODE()
    {
        var api = new ApiClient(app.Log);
        await api.LoginAsync("wrong.code@mail.example", "en", None);
        var ex = await Assert.ThrowsAsync<BridgeException>(() => api.VerifyAsync("wrong.code@mail.example", "000000x", None));
        Assert.Equal(("WRONG_CODE", 400, "wrong code"), (ex.Code, ex.Status, ex.Message));
        Assert.False(api.LoggedIn);
    }

    [Fact]
    public async Task A_401_on_a_public_path_carries_the_servers_text_and_keeps_the_session()
    {
        var api = await app.SignedInAsync();
        // auth/refresh is a public path, so its 401 is passed through as the server's text instead
        // of ending the session.
        var ex = await Assert.ThrowsAsync<BridgeException>(() => api.RequestAsync("POST", "auth/refresh", null,
            new JsonObject { ["refresh_token"] = "unknown" }, None));
        Assert.Equal((401, "invalid refresh token"), (ex.Status, ex.Message));
        Assert.True(api.LoggedIn);
    }

    [Fact]
    public async Task A_401_refreshes_once_and_retries()
    {
        var api = await app.SignedInAsync();
        // Access tokens are cleared but the refresh token stays, so the files call gets 401,
        // refreshes, and its retry succeeds.
        app.Backend.ExpireAccessTokens();
        Assert.Equal(2, (await AppFixture.FilesAsync(api)).Count);
        Assert.True(api.LoggedIn);
    }

    [Fact]
    public async Task A_refused_refresh_expires_the_session()
    {
        var api = await app.SignedInAsync();
        var expired = false;
        api.SessionExpired += () => expired = true;
        // With refresh tokens gone too, the refresh after the 401 is refused as well.
        app.Backend.RevokeSessions();

        var ex = await Assert.ThrowsAsync<BridgeException>(() => AppFixture.FilesAsync(api));
        Assert.Equal("SESSION_EXPIRED", ex.Code);
        Assert.True(expired);
        Assert.False(api.LoggedIn);
        Assert.Equal("SESSION_EXPIRED", (await Assert.ThrowsAsync<BridgeException>(() => AppFixture.FilesAsync(api))).Code);
    }

    [Fact]
    public async Task A_429_is_RATE_LIMITED_with_the_servers_wait()
    {
        var api = new ApiClient(app.Log);
        await api.LoginAsync("busy@mail.example", "en", None);
        // The second login comes within 60 s, and Retry-After is 60 minus the whole seconds
        // elapsed, so a slow run may see less than 60.
        var ex = await Assert.ThrowsAsync<BridgeException>(() => api.LoginAsync("busy@mail.example", "en", None));
        Assert.Equal(("RATE_LIMITED", 429), (ex.Code, ex.Status));
        Assert.InRange(ex.RetryAfter!.Value, 55, 60);
    }

    [Theory]
    [InlineData("GET", "../vpn/files")]
    [InlineData("GET", "/vpn/files")]
    [InlineData("GET", "vpn/files?x=1")]
    [InlineData("TRACE", "vpn/files")]
    public async Task Bad_requests_are_refused_before_any_is_sent(string method, string path)
    {
        var api = new ApiClient(app.Log);
        var ex = await Assert.ThrowsAsync<BridgeException>(() => api.RequestAsync(method, path, null, null, None));
        Assert.Equal("INTERNAL", ex.Code);
    }
}
