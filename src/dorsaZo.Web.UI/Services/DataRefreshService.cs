/*
 * Request adds scope names to a shared pending set under a lock and restarts a 300 ms timer on
 * every call. When a timer runs out without being cancelled, FlushAsync takes a snapshot of the
 * scopes, resets the shared state and awaits each RefreshRequested subscriber in turn.
 */
namespace dorsaZo.Web.UI.Services;

/// <summary>
/// Lightweight cross-page broadcast (singleton, UI process): pages subscribe to
/// RefreshRequested and re-fetch; mutation sites call Request(scope, ...).
/// Debounced so a burst of mutations collapses into a single refresh wave.
/// </summary>
public class DataRefreshService
{
    readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    readonly object _gate = new();
    CancellationTokenSource? _debounce;
    bool _all;

    public event Func<string[], Task>? RefreshRequested;

    public void Request(params string[] scopes)
    {
        lock (_gate)
        {
            foreach (var s in scopes)
                _pending.Add(string.IsNullOrEmpty(s) ? "all" : s);
            // Null or empty entries become "all", which replaces any specific scopes. The flag
            // stays set until the flush, so specific scopes requested later are still sent only as
            // "all".
            if (_pending.Contains("all"))
            {
                _all = true;
                _pending.Clear();
            }
            // Cancelling the previous timer makes its FlushAsync return early, so only the last
            // call flushes. For example, calls at 0, 100 and 250 ms give one flush near 550 ms.
            _debounce?.Cancel();
            _debounce = new CancellationTokenSource();
            _ = FlushAsync(_debounce.Token);
        }
    }

    async Task FlushAsync(CancellationToken ct)
    {
        try { await Task.Delay(300, ct); }
        catch (OperationCanceledException) { return; }

        string[] scopes;
        lock (_gate)
        {
            scopes = _all ? new[] { "all" } : _pending.ToArray();
            _pending.Clear();
            _all = false;
            _debounce = null;
        }
        if (scopes.Length == 0) return;

        var handler = RefreshRequested;
        if (handler is null) return;
        foreach (var sub in handler.GetInvocationList().Cast<Func<string[], Task>>())
        {
            // Subscribers are awaited one after another, and an exception from one is caught so
            // the rest still run.
            try { await sub(scopes); }
            catch { }
        }
    }
}
