using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Web.UI.Services;

/// Rejoue une seule fois une requête authentifiée refusée (401) après avoir échangé
/// le refresh token contre un access token neuf. Le corps de la requête est mis en
/// mémoire à l'arrivée pour pouvoir la rejouer. Le verrou sérialise les rafales : un seul
/// /api/auth/refresh part à la fois. Un refresh refusé expire la session ;
/// un échec réseau laisse passer la 401 d'origine.
public class RefreshHandler : DelegatingHandler
{
    private readonly TokenCache _tokens;
    private readonly SessionState _session;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RefreshHandler(TokenCache tokens, SessionState session)
    {
        _tokens = tokens;
        _session = session;
        // The handler owns its own transport; it must not be given another inner handler
        // afterwards.
        InnerHandler = new HttpClientHandler();
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        byte[]? body = null;
        if (request.Content is not null)
        {
            // The body is buffered before the first send because a sent request can't be resent;
            // the bytes feed the replay copy.
            await request.Content.LoadIntoBufferAsync(cancellationToken);
            body = await request.Content.ReadAsByteArrayAsync(cancellationToken);
        }

        var response = await base.SendAsync(request, cancellationToken);
        // Auth endpoints return 401 for bad credentials, so refreshing there would loop or hide a
        // failed login.
        if (response.StatusCode != HttpStatusCode.Unauthorized || IsCredentialEndpoint(request.RequestUri))
        {
            return response;
        }

        // Remembers which token was refused, so a later refresh by another call can be detected.
        var failedToken = request.Headers.Authorization?.Parameter ?? _tokens.Access;
        if (string.IsNullOrEmpty(failedToken))
        {
            return response;
        }

        var refreshed = await TryRefreshAndRetryAsync(request, body, failedToken, cancellationToken);
        if (refreshed is null)
        {
            return response;
        }

        // Only the original 401 is disposed; the replay's response goes to the caller.
        response.Dispose();
        return refreshed;
    }

    private async Task<HttpResponseMessage?> TryRefreshAndRetryAsync(
        HttpRequestMessage original, byte[]? body, string failedToken, CancellationToken ct)
    {
        // Waiting callers queue here and then see the token renewed by the first one, instead of
        // spending the refresh token again.
        await _gate.WaitAsync(ct);
        try
        {
            var current = _tokens.Access;
            if (string.IsNullOrEmpty(current))
            {
                Expire(failedToken);
                return null;
            }
            // The token has moved on since this request failed, so no refresh is needed.
            if (current != failedToken)
            {
                // Un autre appel a déjà échangé le jeton : on rejoue avec le nouveau.
                return await ReplayAsync(original, body, current, ct);
            }

            var refresh = _tokens.Refresh;
            if (string.IsNullOrEmpty(refresh))
            {
                Expire(failedToken);
                return null;
            }

            // L'échange passe par l'autorité de la requête d'origine.
            var authority = new Uri(original.RequestUri!.GetLeftPart(UriPartial.Authority) + "/");
            // Plain client, outside this handler, so a 401 from refresh can't recurse.
            using var client = new HttpClient { BaseAddress = authority };
            var refreshResponse = await client.PostAsJsonAsync("api/auth/refresh",
                new RefreshTokenRequest { RefreshToken = refresh }, ct);
            if (!refreshResponse.IsSuccessStatusCode)
            {
                Expire(failedToken);
                return null;
            }
            var login = await refreshResponse.Content.ReadFromJsonAsync<LoginResponse>(ct);
            if (login?.AccessToken is null)
            {
                Expire(failedToken);
                return null;
            }

            // Tokens are stored before the replay so queued callers pick up the new access token.
            _tokens.Update(login.AccessToken, login.RefreshToken);
            return await ReplayAsync(original, body, login.AccessToken, ct);
        }
        catch
        {
            // Échec réseau : la 401 d'origine repasse, la session n'est pas expirée.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HttpResponseMessage> ReplayAsync(
        HttpRequestMessage original, byte[]? body, string accessToken, CancellationToken ct)
    {
        // A fresh message is required since the original was already sent.
        var clone = new HttpRequestMessage(original.Method, original.RequestUri) { Version = original.Version };
        if (body is not null)
        {
            clone.Content = new ByteArrayContent(body);
        }
        foreach (var header in original.Headers)
        {
            // Authorization is skipped so the stale bearer token isn't sent with the new one.
            if (!header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        if (original.Content is not null && clone.Content is not null)
        {
            foreach (var header in original.Content.Headers)
            {
                clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        clone.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        return await base.SendAsync(clone, ct);
    }

    private void Expire(string failedToken)
    {
        // Un autre appel a déjà renouvelé le jeton : la session reste ouverte.
        var current = _tokens.Access;
        // A null token still leads to expiry; only a different, non-null token means another call
        // already renewed it.
        if (current is not null && current != failedToken)
        {
            return;
        }
        _tokens.Clear();
        _session.NotifyExpired(failedToken);
    }

    // Points d'entrée d'authentification : leurs 401 ne sont jamais rejouées.
    private static bool IsCredentialEndpoint(Uri? uri)
    {
        if (uri is null)
        {
            return false;
        }
        var path = uri.AbsolutePath;
        return path.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/accounts/register", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/api/info/cloud-login", StringComparison.OrdinalIgnoreCase);
    }
}

/// État d'expiration de la session, signalé par RefreshHandler.
public class SessionState
{
    private bool _expired;
    private string? _expiredToken;

    public event Action<string?>? Expired;

    public bool HasExpired => _expired;

    public string? ExpiredToken => _expiredToken;

    /// <summary>
    /// Records the refused token so listeners can tell which session ended; ClearExpired resets it
    /// for a new login.
    /// </summary>
    public void NotifyExpired(string? token)
    {
        _expired = true;
        _expiredToken = token;
        Expired?.Invoke(token);
    }

    public void ClearExpired()
    {
        _expired = false;
        _expiredToken = null;
    }
}
