namespace dorsaZo.Web.UI.Services;

// Cache mémoire des jetons du circuit Blazor Server, lu/écrit de façon
// synchrone ; TokenService se charge de la persistance dans localStorage.
public class TokenCache
{
    private readonly object _gate = new();
    private string? _access;
    private string? _refresh;

    public string? Access { get { lock (_gate) return _access; } }
    public string? Refresh { get { lock (_gate) return _refresh; } }
    /// <summary>
    /// Set only by Update; it marks tokens present in memory but not yet written to browser
    /// storage.
    /// </summary>
    public bool Dirty { get; private set; }

    public void Update(string access, string? refresh)
    {
        lock (_gate)
        {
            _access = access;
            // A null refresh token keeps the previous one, so an access-only renewal does not lose
            // it.
            if (refresh is not null)
                _refresh = refresh;
            Dirty = true;
        }
    }

    public void SetAccess(string? access) { lock (_gate) _access = access; }
    public void SetRefresh(string? refresh) { lock (_gate) _refresh = refresh; }

    public void Load(string? access, string? refresh)
    {
        // Values read from storage are already persisted, so Dirty is reset.
        lock (_gate) { _access = access; _refresh = refresh; Dirty = false; }
    }

    /// <summary>
    /// Clears Dirty only while the cache still holds the access token that was written: one
    /// updated during the write stays dirty, to be written next.
    /// </summary>
    public void MarkPersisted(string? written) { lock (_gate) if (_access == written) Dirty = false; }

    public void Clear()
    {
        lock (_gate) { _access = null; _refresh = null; Dirty = false; }
    }
}
