using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.SignalR.Client;

namespace dorsaZo.Web.UI.Services;

// Client SignalR : reconnexion, jeton et relais des événements métier
// (exports, notifications, paiements) vers les abonnés.
public class SignalRService : IAsyncDisposable
{
    private HubConnection? _hub;
    private readonly TokenService _token;
    private readonly DataRefreshService _refresh;
    private readonly string _hubUrl;
    private Func<Exception?, Task>? _closedHandler;
    private bool _disposed;

    public event Func<NotificationDto, Task>? NotificationReceived;
    public event Func<string, Task>? ExportProcessing;
    public event Func<string, Task>? ExportReady;
    public event Func<Task>? PaymentConfirmed;

    public SignalRService(HttpClient http, TokenService token, DataRefreshService refresh)
    {
        _hubUrl = new Uri(http.BaseAddress!, "hubs/sync").ToString();
        _token = token;
        _refresh = refresh;
    }

    public async Task StartAsync()
    {
        // Only a connection that is neither connected, connecting nor reconnecting gets rebuilt; a
        // live, starting or self-healing one is left alone, so repeated calls never stack connections.
        if (_disposed || _hub?.State == HubConnectionState.Connected ||
            _hub?.State == HubConnectionState.Reconnecting || _hub?.State == HubConnectionState.Connecting)
            return;

        // A stale connection (disconnected or closed) is disposed first so the new one does not
        // share its handlers.
        if (_hub is not null)
        {
            await _hub.DisposeAsync();
            _hub = null;
        }

        // Pas de session : rien à écouter.
        var firstToken = await _token.GetAsync();
        if (firstToken is null)
            return;

        // A fresh connection per start means every handler below is registered exactly once per
        // connection.
        var hub = _hub = BuildConnection();

        // Connexion initiale résiliente : un échec sur ce chemin ne doit pas
        // lever ; une nouvelle tentative est programmée.
        {
            try
            {
                // The full reload is requested only after a successful start, so a failed attempt
                // triggers no refresh.
                await hub.StartAsync();
                // Rattrapage complet à chaque (re)connexion.
                _refresh.Request(["all"]);
            }
            catch
            {
                // The failed connection is dropped so the retry's StartAsync builds a new one
                // instead of returning early; one another start put in its place stays.
                await hub.DisposeAsync();
                if (_hub == hub) _hub = null;
                // Not awaited: the caller returns at once while the retry waits in the background.
                _ = RetryStartAsync(); // défini plus bas
                return;
            }
        }
    }

    private HubConnection BuildConnection()
    {
        var con = new HubConnectionBuilder()
            .WithUrl(_hubUrl, o => o.AccessTokenProvider = () => _token.GetAsync())
            .WithAutomaticReconnect()
            .Build();

        // Chaque (re)connexion : rattrapage des données (un message SignalR
        // raté ou publié pendant une coupure est récupéré à la reconnexion).
        con.Reconnected += _ =>
        {
            _refresh.Request(["all"]);
            return Task.CompletedTask;
        };

        // Abandon définitif : on retente après un délai et on reconstruit au
        // besoin, sinon une connexion morte persisterait.
        _closedHandler = async _ =>
        {
            if (_disposed)
                return;
            await Task.Delay(TimeSpan.FromSeconds(10));
            try { await StartAsync(); } catch { }
        };
        con.Closed += _closedHandler;

        con.On<string>("ExportProcessing", async jobId =>
        {
            // Empty job ids are dropped instead of being relayed.
            if (ExportProcessing is not null && !string.IsNullOrEmpty(jobId))
                await ExportProcessing(jobId);
        });

        con.On<string>("ExportReady", async jobId =>
        {
            if (ExportReady is not null && !string.IsNullOrEmpty(jobId))
                await ExportReady(jobId);
        });

        con.On<string[]>("AccountDataChanged", scopes =>
        {
            // A null or empty scope list falls back to a full reload, e.g. [] becomes ["all"].
            _refresh.Request(scopes is { Length: > 0 } ? scopes : ["all"]);
            return Task.CompletedTask;
        });

        con.On<NotificationDto>("NotificationReceived", async notification =>
        {
            if (NotificationReceived is not null)
                await NotificationReceived(notification);
        });

        con.On("PaymentConfirmed", async () =>
        {
            if (PaymentConfirmed is not null)
                await PaymentConfirmed();
        });

        return con;
    }

    // Nouvelle tentative après l'échec initial de StartAsync, une fois le
    // délai écoulé (sinon l'abonné resterait sans temps réel).
    private async Task RetryStartAsync()
    {
        if (_disposed)
            return;
        await Task.Delay(TimeSpan.FromSeconds(10));
        try { await StartAsync(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so pending retries and Closed handlers that wake later stop before restarting.
        _disposed = true;
        if (_hub is not null)
        {
            // Unhooked before disposal so closing this connection does not schedule a restart.
            if (_closedHandler is not null)
                _hub.Closed -= _closedHandler;
            await _hub.DisposeAsync();
        }
    }
}
