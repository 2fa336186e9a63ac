/*
 * Checks that forcing a cloud reconnect twice on one HttpClient returns Ok both times, even after
 * that client has sent a request to the stored server.
 */
using System.Net;
using System.Net.Sockets;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Tests.Desktop;

/// <summary>In the desktop's collection: the reconnect back-off is the process's own.</summary>
[Collection("desktop")]
public class CloudConnectionServiceTests
{
    [Fact]
    public async Task ForcedReconnect_OnAClientThatAlreadySentRequests_StillConnects()
    {
        // A free loopback port, released at once, so requests to it are refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();
        await using var db = TestDb.Create();
        db.CloudConfigs.Add(new DesktopCloudConfig
            { Id = 1, ServerUrl = url, AccessToken = "token", TokenExpiresAt = DateTime.UtcNow.AddHours(1) });
        await db.SaveChangesAsync();
        using var http = new HttpClient();
        var config = new ConfigurationBuilder().Build();

        Assert.Equal(CloudConnectionResult.Ok, await CloudConnectionService.EnsureServerConnectionAsync(db, http, config, force: true));
        // The relative path only resolves because the first call set a base address; once this
        // request is sent, the second call meets a client that has already been used.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("/api/info"));
        Assert.Equal(CloudConnectionResult.Ok, await CloudConnectionService.EnsureServerConnectionAsync(db, http, config, force: true));
    }
}
