using Microsoft.JSInterop;

namespace dorsaZo.Web.UI.Services;

// Stockage des jetons du circuit Blazor Server via localStorage, avec un
// cache mémoire (TokenCache) au-dessus pour éviter un aller-retour JS à
// chaque lecture.
public class TokenService
{
    private const string AccessKey = "dorsazo_token";
    private const string RefreshKey = "dorsazo_refresh";

    private readonly IJSRuntime _js;
    private readonly TokenCache _cache;

    public TokenService(IJSRuntime js, TokenCache cache)
    {
        _js = js;
        _cache = cache;
    }

    public async Task<string?> GetAsync()
    {
        // Écritures en attente persistées d'abord, puis cache, puis
        // localStorage (le résultat est mis en cache).
        await PersistIfDirtyAsync();
        // A null access token in the cache falls through to storage; a missing entry there yields
        // null and leaves the cache null.
        if (_cache.Access is not null)
            return _cache.Access;

        var fromStorage = await _js.InvokeAsync<string?>("localStorage.getItem", AccessKey);
        _cache.SetAccess(fromStorage);
        return fromStorage;
    }

    public async Task<string?> GetRefreshAsync()
    {
        await PersistIfDirtyAsync();
        if (_cache.Refresh is not null)
            return _cache.Refresh;

        var fromStorage = await _js.InvokeAsync<string?>("localStorage.getItem", RefreshKey);
        _cache.SetRefresh(fromStorage);
        return fromStorage;
    }

    public async Task SetAsync(string token, string? refreshToken = null)
    {
        // Caché avant le premier await : toute lecture concurrente ou suivante
        // obtient le nouveau jeton sans aller chercher localStorage.
        _cache.Update(token, refreshToken);
        await _js.InvokeVoidAsync("localStorage.setItem", AccessKey, token);
        if (refreshToken is not null)
            await _js.InvokeVoidAsync("localStorage.setItem", RefreshKey, refreshToken);
        // Persisté : ne pas ré-écrire localStorage à la prochaine lecture
        _cache.MarkPersisted(token);
    }

    public async Task ClearAsync()
    {
        // The cache is cleared before storage is touched, so reads during the removal already see
        // no session.
        _cache.Clear();
        await _js.InvokeVoidAsync("localStorage.removeItem", AccessKey);
        await _js.InvokeVoidAsync("localStorage.removeItem", RefreshKey);
    }

    // Écritures synchrones dans le cache : persistées au premier accès async.
    private async Task PersistIfDirtyAsync()
    {
        if (!_cache.Dirty)
            return;
        var access = _cache.Access;
        // Null values are skipped, never removed: storage may keep an older value the cache no
        // longer holds.
        if (access is not null)
            await _js.InvokeVoidAsync("localStorage.setItem", AccessKey, access);
        var refresh = _cache.Refresh;
        if (refresh is not null)
            await _js.InvokeVoidAsync("localStorage.setItem", RefreshKey, refresh);
        _cache.MarkPersisted(access);
    }
}
