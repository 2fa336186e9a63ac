/*
 * Runs RefreshHandler inside an HttpClient against a real HttpListener on a free loopback port and
 * records each request the server receives. On a 401 the handler should post the refresh token to
 * api/auth/refresh, store the returned pair in TokenCache, and replay the original request, body
 * included, with the new bearer. When no refresh is possible it clears the tokens and marks the
 * SessionState expired with the old token. A 401 from a credential endpoint is returned as is.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using dorsaZo.Web.UI.Services;

namespace dorsaZo.Tests.WebUI;

/// <summary>RefreshHandler against a loopback server: "api/data" wants the bearer "new".</summary>
public class RefreshHandlerTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _base;
    private readonly List<string> _calls = [];
    private bool _refreshAccepted = true;

    public RefreshHandlerTests()
    {
        // Binding port 0 lets the system pick a free port, which the probe then releases so the
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_base);
        _server.Start();
        // The serve loop runs in the background and stops when Dispose closes the listener, which
        // makes GetContextAsync throw.
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _server.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // Each call is logged as path, Authorization header and body, with empty parts left
            // out. The lock is there because the loop runs on another thread than the assertions.
            lock (_calls) _calls.Add(string.Join(" ", new[] { path, ctx.Request.Headers["Authorization"], body }.Where(p => !string.IsNullOrEmpty(p))));
            // Only the bearer new reaches api/data, which echoes the body so the replay can be
            // checked. Everything else, api/auth/login included, answers 401.
            var (status, reply) = path switch
            {
                "/api/auth/refresh" when _refreshAccepted => (200, """{"accessToken":"new","refreshToken":"r2"}"""),
                "/api/data" when ctx.Request.Headers["Authorization"] == "Bearer new" => (200, body),
                _ => (401, ""),
            };
            ctx.Response.StatusCode = status;
            await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(reply));
            ctx.Response.Close();
        }
    }

    public void Dispose() => _server.Close();

    private async Task<(HttpResponseMessage Response, TokenCache Tokens, SessionState Session)> PostAsync(
        string path, string? refreshToken)
    {
        var tokens = new TokenCache();
        // Each client starts with the access token old. A null refresh token leaves the handler
        // nothing to spend.
        tokens.Load("old", refreshToken);
        var session = new SessionState();
        using var client = new HttpClient(new RefreshHandler(tokens, session)) { BaseAddress = new Uri(_base) };
        client.DefaultRequestHeaders.Authorization = new("Bearer", "old");
        return (await client.PostAsJsonAsync(path, 42), tokens, session);
    }

    [Fact]
    public async Task Unauthorized_RefreshesOnceAndReplaysWithBody()
    {
        var (response, tokens, session) = await PostAsync("api/data", "r1");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("42", await response.Content.ReadAsStringAsync());
        Assert.Equal(("new", "r2", true), (tokens.Access, tokens.Refresh, tokens.Dirty));
        Assert.False(session.HasExpired);
        // The three calls, in this order, prove there was a single refresh and that the JSON body
        // 42 was sent again on the replay.
        Assert.Equal(["/api/data Bearer old 42", "/api/auth/refresh {\"refreshToken\":\"r1\"}", "/api/data Bearer new 42"], _calls);
    }

    [Theory]
    [InlineData(true, null)]  // no refresh token to spend
    [InlineData(false, "r1")] // the server refuses the refresh token
    public async Task RefreshImpossible_ExpiresTheSession(bool refreshAccepted, string? refreshToken)
    {
        _refreshAccepted = refreshAccepted;
        var (response, tokens, session) = await PostAsync("api/data", refreshToken);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal((null, null), (tokens.Access, tokens.Refresh));
        Assert.Equal((true, "old"), (session.HasExpired, session.ExpiredToken));
    }

    [Fact]
    public async Task CredentialEndpoint_401IsNotRefreshed()
    {
        var (response, tokens, session) = await PostAsync("api/auth/login", "r1");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal(("old", false), (tokens.Access, session.HasExpired));
        // A single call shows the handler neither refreshed nor retried the login request.
        Assert.Single(_calls);
    }
}
