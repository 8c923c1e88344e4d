using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using GalraVio.App.Services;
using GalraVio.Backend;
using GalraVio.Core.Logging;

namespace GalraVio.Tests.App;

/// <summary>
/// The window's services run against the backend stand-in, with UserDataDir (the local
/// application data folder) in a temporary folder.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public AppFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Backend = new BackendServer(port);
        Backend.Start();
        Environment.SetEnvironmentVariable("GALRAVIO_API_URL", Backend.BaseUrl);
        Log = new FileLog(Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.log"), 1 << 20);
    }

    public BackendServer Backend { get; }
    public FileLog Log { get; }

    /// <summary>A new user signed in with the code the stand-in mailed.</summary>
    public async Task<ApiClient> SignedInAsync(string? email = null)
    {
        email ??= Guid.NewGuid().ToString("N")[..10] + "@mail.example";
        var api = new ApiClient(Log);
        await api.LoginAsync(email, "en", CancellationToken.None);
        await api.VerifyAsync(email, Backend.MailedCodes[email], CancellationToken.None);
        return api;
    }

    /// <summary>
    /// vpn/files answers with a JSON array, so the cast holds for any signed-in user.
    /// </summary>
    public static async Task<JsonArray> FilesAsync(ApiClient api) =>
        (JsonArray)(await api.RequestAsync("GET", "vpn/files", null, null, CancellationToken.None))!;

    public void Dispose() => Backend.Dispose();
}

/// <summary>
/// xUnit creates one AppFixture for every class marked Collection("App"), runs those classes one
/// after another, and disposes the fixture after the last of them.
/// </summary>
[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
