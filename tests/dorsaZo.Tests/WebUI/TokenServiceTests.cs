/*
 * Checks that TokenService does not lose a token renewed in TokenCache while it is writing to
 * localStorage. The fake IJSRuntime keeps localStorage in a dictionary. During its first setItem
 * it runs a callback that updates the cache, as the refresh handler would, and the next GetAsync
 * must then store the renewed pair.
 */
using dorsaZo.Web.UI.Services;
using Microsoft.JSInterop;

namespace dorsaZo.Tests.WebUI;

public class TokenServiceTests
{
    /// <summary>The browser's localStorage; the first write lets the refresh handler renew the token meanwhile.</summary>
    private sealed class Storage(Action duringFirstWrite) : IJSRuntime
    {
        public readonly Dictionary<string, string> Items = [];
        private Action? _duringFirstWrite = duringFirstWrite;

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        {
            var key = (string)args![0]!;
            if (identifier == "localStorage.setItem")
            {
                Items[key] = (string)args[1]!;
                (_duringFirstWrite, var during) = (null, _duringFirstWrite);
                during?.Invoke();
            }
            // getItem returns the stored string, or default when the key is missing. Every other
            // identifier, setItem included, returns default.
            return ValueTask.FromResult(identifier == "localStorage.getItem" && Items.TryGetValue(key, out var v) ? (TValue)(object)v : default!);
        }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
            => InvokeAsync<TValue>(identifier, args);
    }

    [Theory]
    [InlineData(true)]  // while sign-in stores its token
    [InlineData(false)] // while a read writes the token the refresh handler left in memory
    public async Task TokenRenewedWhileStoring_IsStoredByTheNextRead(bool signIn)
    {
        var cache = new TokenCache();
        var storage = new Storage(() => cache.Update("renewed", "r2"));
        var tokens = new TokenService(storage, cache);

        if (signIn) await tokens.SetAsync("first", "r1");
        else { cache.Update("first", "r1"); await tokens.GetAsync(); }
        await tokens.GetAsync();

        // Both keys must hold the renewed pair, not the one written first.
        Assert.Equal(("renewed", "r2"), (storage.Items["dorsazo_token"], storage.Items["dorsazo_refresh"]));
    }
}
