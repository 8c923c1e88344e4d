/*
 * Covers three pieces. VlessParser turns an access link into profile fields or throws one named
 * error. KeyProfiles.FromApi turns a key object from the API into a status plus its usable links.
 * KeyCache is checked for ownership and time window. The time-based tests use a fixed Now, so
 * windows are measured against a known instant rather than the clock.
 */
using System.Text.Json.Nodes;
using GalraVio.Core.Vless;

namespace GalraVio.Tests.Core;

public class VlessTests
{
    [Fact]
    public void Full_link_fills_every_field()
    {
        // A full link from the shared helper, with an explicit port, is parsed and every field it
        // carries is asserted.
        var c = VlessParser.Parse(Links.For("srv.example", 8443));

        Assert.Equal(Links.Uuid, c.Uuid);
        Assert.Equal("srv.example", c.Host);
        Assert.Equal(8443, c.Port);
        Assert.Equal("chrome", c.Fingerprint);
        Assert.Equal("edge.example", c.Sni);
        Assert.Equal("Frankfurt", c.Remark);
        Assert.Equal("\U0001F1E9\U0001F1EA", c.FlagEmoji);
        Assert.Equal("cdn.example", c.Xhttp.Host);
        Assert.Equal("/xh", c.Xhttp.Path);
        Assert.Equal("packet-up", c.Xhttp.Mode);
        Assert.Equal(["h2", "http/1.1"], c.Xhttp.Alpn);
        Assert.Equal("AB12", c.Xhttp.PinnedPeerCertSha256);
        Assert.Equal("edge.example", c.Xhttp.VerifyPeerCertByName);
        Assert.Equal("100-1000", c.Xhttp.Extra!.Value.GetProperty("xPaddingBytes").GetString());
    }

    [Fact]
    public void Missing_port_and_options_take_defaults()
    {
        // The link has no port, no path, mode or extra, and only a remark after #.
        var c = VlessParser.Parse($"vless://{Links.Uuid}@srv.example?type=xhttp&security=tls&sni=s.example#Plain");
        Assert.Equal(443, c.Port);
        Assert.Equal("/", c.Xhttp.Path);
        Assert.Equal("auto", c.Xhttp.Mode);
        // A remark with no flag gives an empty FlagEmoji rather than null.
        Assert.Equal("", c.FlagEmoji);
        Assert.Equal("Plain", c.Remark);
        Assert.Null(c.Xhttp.Extra);
    }

    /// <summary>
    /// Each bad link throws a VlessParseException naming one error, while
    /// TryParseSubscriptionProfile returns null for the same input instead of throwing. The last
    /// case carries an extra parameter that is not valid JSON once percent-decoded, and it is
    /// reported as Unsupported.
    /// </summary>
    [Theory]
    [InlineData("https://srv.example/", VlessParseError.NotAVlessUri)]
    [InlineData("vless://srv.example:443?type=xhttp&security=tls&sni=s", VlessParseError.MissingUuid)]
    [InlineData("vless://not-a-uuid@srv.example:443?type=xhttp&security=tls&sni=s", VlessParseError.MissingUuid)]
    [InlineData("vless://" + Links.Uuid + "@:443?type=xhttp&security=tls&sni=s", VlessParseError.MissingHost)]
    [InlineData("vless://" + Links.Uuid + "@srv.example:443?type=xhttp&security=tls", VlessParseError.MissingSni)]
    [InlineData("vless://" + Links.Uuid + "@srv.example:443?type=ws&security=tls&sni=s", VlessParseError.Unsupported)]
    [InlineData("vless://" + Links.Uuid + "@srv.example:443?type=xhttp&security=reality&sni=s", VlessParseError.Unsupported)]
    [InlineData("vless://" + Links.Uuid + "@srv.example:443?type=xhttp&security=tls&sni=s&extra=%7Bbad", VlessParseError.Unsupported)]
    public void Bad_links_name_their_error(string link, VlessParseError error)
    {
        Assert.Equal(error, Assert.Throws<VlessParseException>(() => VlessParser.Parse(link)).Error);
        Assert.Null(VlessParser.TryParseSubscriptionProfile(link));
    }

    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

    /// <summary>
    /// Shapes a key the way the API returns it; each test overrides one field or one window to
    /// isolate a single refusal.
    /// </summary>
    private static JsonObject Key(long fetched, long expires, params string[] urls) => new()
    {
        ["profile_status"] = "ready",
        ["status"] = "busy",
        ["profile_source"] = "subscription",
        ["profiles_fetched_at"] = fetched,
        ["profiles_expires_at"] = expires,
        ["access_urls"] = new JsonArray(urls.Select(u => (JsonNode)u).ToArray()),
    };

    [Fact]
    public void FromApi_keeps_valid_links_of_a_ready_key_in_a_fresh_window()
    {
        var now = Now.ToUnixTimeSeconds();
        // The junk entry is dropped, and the link appears once in the result although it was given
        // twice, the first time with a leading space.
        var r = KeyProfiles.FromApi(Key(now - 10, now + 100, " " + Links.For("a.example"), "junk", Links.For("a.example")), Now);
        Assert.Equal(KeyProfileStatus.Ready, r.Status);
        Assert.Equal([Links.For("a.example")], r.Urls);
        Assert.Equal(now - 10, r.FetchedAt);
    }

    [Fact]
    public void FromApi_refuses_keys_that_cannot_be_used()
    {
        var now = Now.ToUnixTimeSeconds();
        // A 210-second window (now-10 to now+200) is refused, where the 110-second window above is
        // accepted.
        Assert.Equal(KeyProfileStatus.TemporarilyUnavailable, KeyProfiles.FromApi(Key(now - 10, now + 200, Links.For("a.example")), Now).Status);
        // A key whose only link is junk is treated as temporarily unavailable.
        Assert.Equal(KeyProfileStatus.TemporarilyUnavailable, KeyProfiles.FromApi(Key(now - 10, now + 100, "junk"), Now).Status);
        var idle = Key(now - 10, now + 100, Links.For("a.example"));
        // The same valid key with status "free" is Inactive.
        idle["status"] = "free";
        Assert.Equal(KeyProfileStatus.Inactive, KeyProfiles.FromApi(idle, Now).Status);
        Assert.Equal(KeyProfileStatus.ReissueRequired,
            KeyProfiles.FromApi(new JsonObject { ["profile_status"] = "reissue_required" }, Now).Status);
        // A null response maps to Unknown.
        Assert.Equal(KeyProfileStatus.Unknown, KeyProfiles.FromApi(null, Now).Status);
    }

    [Fact]
    public void KeyCache_is_usable_only_for_its_owner_inside_its_window()
    {
        var now = Now.ToUnixTimeSeconds();
        var cache = new KeyCache
        {
            Email = "a@b.example", TelegramUserId = 7, FileId = 9, Country = "DE",
            AccessUrls = [Links.For("a.example")], FetchedAt = now - 10, ExpiresAt = now + 100,
        };
        Assert.True(cache.IsUsable(Now));
        // The email match ignores case, but the user id must match exactly.
        Assert.True(cache.Matches("A@B.example", 7, 9));
        Assert.False(cache.Matches("a@b.example", 8, 9));
        // 200 seconds later is past ExpiresAt, so the cache is no longer usable.
        Assert.False(cache.IsUsable(Now.AddSeconds(200)));
        // Each change below makes the cache invalid on its own: a 121-second window, a different
        // FormatVersion, or a link that does not parse.
        Assert.False((cache with { ExpiresAt = now + 111 }).IsValid);
        Assert.False((cache with { FormatVersion = 1 }).IsValid);
        Assert.False((cache with { AccessUrls = ["junk"] }).IsValid);
    }
}
