/*
 * Wraps one shared HttpClient to call the server's REST API for login, accounts, devices, exports,
 * sales, notifications, subscription, activation, licences and MVola payments. Login-type calls
 * save the returned access and refresh tokens through TokenService, and authenticated calls go
 * through AuthClientAsync, which reloads the stored access token into the client's default Bearer
 * header before each request. Because that header sits on the shared client, requests made
 * straight on _http carry whatever Authorization value was last set. Failures are handled per
 * method: some catch everything and return null or false, others let HttpRequestException reach
 * the caller. Error bodies are read as JSON with an "error" message and an optional "state" code.
 */
using System.Net.Http.Json;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Web.UI.Services;

public class WebApiClient
{
    /// <summary>
    /// Shared client for every request; AttachTokenAsync changes its DefaultRequestHeaders, so the
    /// header change affects all later calls on this instance.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Token store: written by the login and register methods, read before each authenticated call,
    /// and emptied by LogoutAsync.
    /// </summary>
    private readonly TokenService _token;

    public WebApiClient(HttpClient http, TokenService token)
    {
        _http = http;
        _token = token;
    }

    // Déconnexion explicite : révoque le refresh token puis efface la session
    // locale. Toujours effacée, même si l'appel réseau échoue.
    public async Task LogoutAsync()
    {
        // The logout request goes through AuthClientAsync, so it carries the current access token.
        // Any exception, whether from the network, the token store or the request, is swallowed so
        // that the finally block still runs.
        try
        {
            var refresh = await _token.GetRefreshAsync();
            // With no stored refresh token, no request is sent and only the local clear happens.
            if (!string.IsNullOrEmpty(refresh))
                await (await AuthClientAsync()).PostAsJsonAsync("api/auth/logout", new RefreshTokenRequest { RefreshToken = refresh });
        }
        catch { /* meilleur effort */ }
        finally { await _token.ClearAsync(); }
    }

    private async Task AttachTokenAsync()
    {
        var t = await _token.GetAsync();
        // The token is read again on every call, so a token saved by a login just before is picked
        // up. A null token removes the header rather than leaving the one from the previous call.
        _http.DefaultRequestHeaders.Authorization = t != null ? new("Bearer", t) : null;
    }

    /// <summary>
    /// Returns Res on success. Lockout holds a user message only for 429 and 409; any other failure
    /// gives (null, null), and the caller must show its own generic message.
    /// </summary>
    public async Task<(LoginResponse? Res, string? Lockout)> LoginAsync(LoginRequest req)
    {
        var r = await _http.PostAsJsonAsync("api/auth/login", req);
        if (r.IsSuccessStatusCode)
        {
            var res = await r.Content.ReadFromJsonAsync<LoginResponse>();
            // Tokens are saved only when an access token is present. The refresh token is passed
            // as received and may be null. The response is returned either way, even if nothing
            // was saved.
            if (res?.AccessToken != null) await _token.SetAsync(res.AccessToken, res.RefreshToken);
            return (res, null);
        }
        if (r.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return (null, "Trop de tentatives. Réessayez dans quelques minutes.");
        // La licence est déjà ouverte sur un autre poste : connexion refusée.
        if (r.StatusCode == System.Net.HttpStatusCode.Conflict)
            return (null, "Cette licence est déjà ouverte sur un autre poste. Reprenez la main depuis ce poste.");
        // Other non-success statuses, such as 401 or 500, carry no detail here. The error body is
        // not read.
        return (null, null);
    }

    // ─── Web admin : Mon compte / Mes postes ───────────────────────────────

    private async Task<HttpClient> AuthClientAsync()
    {
        // Every authenticated method must obtain the client from here, so the Bearer header
        // matches the token stored at that moment. The returned object is the same shared client,
        // not a copy.
        await AttachTokenAsync();
        return _http;
    }

    public async Task<DesktopInfoDto?> GetInfoAsync()
    {
        // Called on _http without attaching a token. GetFromJsonAsync throws on a non-success
        // status, and the catch turns that, along with network and JSON errors, into null.
        try { return await _http.GetFromJsonAsync<DesktopInfoDto>("api/info"); }
        catch { return null; }
    }

    // Jeton encodé dans le QR de liaison du poste.
    public async Task<DeviceLinkQrResponse?> GetDeviceLinkQrAsync()
    {
        try
        {
            // Posts an empty JSON object as the body. A non-success status or any exception gives
            // null.
            var r = await (await AuthClientAsync()).PostAsJsonAsync("api/accounts/device-link-qr", new { });
            if (!r.IsSuccessStatusCode) return null;
            return await r.Content.ReadFromJsonAsync<DeviceLinkQrResponse>();
        }
        catch { return null; }
    }

    /// <summary>Tarifs publics affichés dans « Mon activation ».</summary>
    public async Task<PublicPricingDto?> GetPublicPricingAsync()
    {
        // Public endpoint, so the token is not refreshed first. Any failure gives null.
        try { return await _http.GetFromJsonAsync<PublicPricingDto>("api/subscription/public-pricing"); }
        catch { return null; }
    }

    public async Task<bool> RequestSyncAsync()
    {
        // Only the status is checked and the body is ignored. An exception gives false.
        try { var r = await (await AuthClientAsync()).PostAsync("api/sync/request", null); return r.IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>
    /// There is no catch here: a non-success status throws HttpRequestException to the caller. A
    /// JSON null body becomes an empty list.
    /// </summary>
    public async Task<List<DeviceInfoDto>> GetDevicesAsync() =>
        await (await AuthClientAsync()).GetFromJsonAsync<List<DeviceInfoDto>>("api/devices") ?? new();

    // Connexion par téléphone + hash du PIN, transmis dans le corps (jamais dans l'URL).
    // En cas de succès, les jetons sont enregistrés. Un conflit (409) renvoie les
    // informations de verrou pour que l'appelant demande confirmation.
    // `loginAlias` : alias de connexion du poste (facultatif, peut être null).
    public async Task<(LoginResponse? Res, LockConflictInfo? Conflict)> CloudLoginAsync(
        string phone, string pinHash, bool restore, bool takeover, string? loginAlias = null)
    {
        // The PIN hash and flags go in the JSON body. restore and takeover are sent as given, so
        // the caller decides whether to force the session lock on a second attempt.
        var r = await _http.PostAsJsonAsync("api/info/cloud-login", new CloudLoginRequest
        { Phone = phone, PinHash = pinHash, LoginAlias = loginAlias, Restore = restore, Takeover = takeover });
        if (r.IsSuccessStatusCode)
        {
            var res = await r.Content.ReadFromJsonAsync<LoginResponse>();
            if (res?.AccessToken != null) await _token.SetAsync(res.AccessToken, res.RefreshToken);
            return (res, null);
        }
        // On 409 the body is read as LockConflictInfo. A body that cannot be parsed throws to the
        // caller, since nothing here catches it.
        if (r.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var c = await r.Content.ReadFromJsonAsync<LockConflictInfo>();
            return (null, c);
        }
        // Any other failure gives (null, null), with no message.
        return (null, null);
    }

    // Inscription depuis le poste. Retourne la réponse de connexion (jetons enregistrés),
    // ou null en cas d'échec. `loginAlias` est optionnel.
    public async Task<LoginResponse?> LocalRegisterAsync(string phone, string pinHash, string? loginAlias = null)
    {
        var r = await _http.PostAsJsonAsync("api/accounts/register", new RegisterRequest
        { Phone = phone, PinHash = pinHash, LoginAlias = loginAlias });
        // A failure returns null without reading the error body, so the caller cannot tell why
        // registration was refused.
        if (!r.IsSuccessStatusCode) return null;
        var res = await r.Content.ReadFromJsonAsync<LoginResponse>();
        if (res?.AccessToken != null) await _token.SetAsync(res.AccessToken, res.RefreshToken);
        return res;
    }

    /// <summary>
    /// True only for a success status. mediaDrmId is placed in the path as given, and network
    /// exceptions propagate.
    /// </summary>
    public async Task<bool> RevokeDeviceAsync(string mediaDrmId) =>
        (await (await AuthClientAsync()).PostAsync($"api/devices/{mediaDrmId}/revoke", null)).IsSuccessStatusCode;

    public async Task<ExportJobDto?> ExportAsync(ExportRequestDto req)
    {
        // Starts an export job. A non-success status gives null, and the job's state comes from
        // the returned ExportJobDto.
        var r = await (await AuthClientAsync()).PostAsJsonAsync("api/exports", req);
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<ExportJobDto>();
    }

    /// <summary>
    /// A non-success status throws. A null body becomes an empty list.
    /// </summary>
    public async Task<List<ExportJobDto>> GetExportsAsync() =>
        await (await AuthClientAsync()).GetFromJsonAsync<List<ExportJobDto>>("api/exports") ?? new();

    public async Task<(byte[] Data, string ContentType, string FileName)?> DownloadExportAsync(string jobId)
    {
        var r = await (await AuthClientAsync()).GetAsync($"api/exports/{jobId}/download");
        if (!r.IsSuccessStatusCode) return null;
        // The whole file is loaded into memory before it is returned.
        var data = await r.Content.ReadAsByteArrayAsync();
        // Falls back to a generic binary type when the response has no Content-Type.
        var ct = r.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        // Falls back to "export.xlsx" when there is no Content-Disposition file name; the quotes
        // the header puts around it are dropped.
        var fn = r.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "export.xlsx";
        return (data, ct, fn);
    }

    // ─── Web admin : module Ventes ─────────────────────────────────────────

    public async Task<DashboardStatsDto?> GetDashboardStatsAsync()
    {
        // Unlike the GetFromJsonAsync calls, this checks the status first, so a failure gives null
        // instead of throwing.
        var r = await (await AuthClientAsync()).GetAsync("api/dashboard/stats");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<DashboardStatsDto>();
    }

    public async Task<List<SaleInfoDto>> GetRecentSalesAsync() =>
        await (await AuthClientAsync()).GetFromJsonAsync<List<SaleInfoDto>>("api/dashboard/recent-sales") ?? new();

    /// <summary>
    /// offset and limit are always sent, so the query always starts with "?". Each other filter is
    /// added only when it is non-null. An empty string is still sent, as "status=" for example.
    /// </summary>
    public async Task<PaginatedResult<SaleInfoDto>> GetSalesAsync(
        int offset = 0, int limit = 25,
        string? deviceId = null, string? operatorName = null,
        string? status = null, string? searchTerm = null, DateTime? from = null, DateTime? to = null,
        string? activity = null, string? operationType = null)
    {
        var client = await AuthClientAsync();
        var qs = new List<string>
        {
            $"offset={offset}",
            $"limit={limit}",
        };
        // String filters are percent-encoded. For example, status "paid & due" becomes
        // "status=paid%20%26%20due", so the ampersand does not split the query.
        if (deviceId     != null) qs.Add("deviceId="      + Uri.EscapeDataString(deviceId));
        if (operatorName != null) qs.Add("operatorName="   + Uri.EscapeDataString(operatorName));
        if (status       != null) qs.Add("status="          + Uri.EscapeDataString(status));
        if (searchTerm   != null) qs.Add("searchTerm="      + Uri.EscapeDataString(searchTerm));
        // Dates use the round-trip "O" format and are added without escaping.
        if (from         != null) qs.Add($"from={from:O}");
        if (to           != null) qs.Add($"to={to:O}");
        if (activity      != null) qs.Add("activity="      + Uri.EscapeDataString(activity));
        if (operationType != null) qs.Add("operationType=" + Uri.EscapeDataString(operationType));
        var query = "?" + string.Join("&", qs);
        // GetFromJsonAsync throws on a non-success status, so paging errors reach the caller.
        return await client.GetFromJsonAsync<PaginatedResult<SaleInfoDto>>("api/sales" + query);
    }

    public async Task<SalesStatsDto?> GetSalesStatsAsync(
        string? deviceId = null, string? operatorName = null,
        string? status = null, string? searchTerm = null, DateTime? from = null, DateTime? to = null,
        string? activity = null, string? operationType = null)
    {
        var client = await AuthClientAsync();
        // Same filters as GetSalesAsync, but with no paging, so the list can stay empty.
        var qs = new List<string>();
        if (deviceId     != null) qs.Add("deviceId="      + Uri.EscapeDataString(deviceId));
        if (operatorName != null) qs.Add("operatorName="   + Uri.EscapeDataString(operatorName));
        if (status       != null) qs.Add("status="          + Uri.EscapeDataString(status));
        if (searchTerm   != null) qs.Add("searchTerm="      + Uri.EscapeDataString(searchTerm));
        if (from         != null) qs.Add($"from={from:O}");
        if (to           != null) qs.Add($"to={to:O}");
        if (activity      != null) qs.Add("activity="      + Uri.EscapeDataString(activity));
        if (operationType != null) qs.Add("operationType=" + Uri.EscapeDataString(operationType));
        // With no filters the URL is just "api/sales/stats". With only operatorName "op1" it
        // becomes "api/sales/stats?operatorName=op1".
        var query = qs.Count > 0 ? "?" + string.Join("&", qs) : "";
        return await client.GetFromJsonAsync<SalesStatsDto>("api/sales/stats" + query);
    }

    /// <summary>
    /// Both path segments are escaped, so an id containing "/" stays one segment. A non-success
    /// status throws.
    /// </summary>
    public async Task<SaleDetailDto?> GetSaleDetailAsync(string deviceMediaDrmId, string localId) =>
        await (await AuthClientAsync()).GetFromJsonAsync<SaleDetailDto>(
            $"api/sales/{Uri.EscapeDataString(deviceMediaDrmId)}/{Uri.EscapeDataString(localId)}");

    /// <summary>
    /// A non-success status throws. A null body becomes an empty list.
    /// </summary>
    public async Task<List<string>> GetOperatorsAsync() =>
        await (await AuthClientAsync()).GetFromJsonAsync<List<string>>("api/lookup/operators") ?? new();

    public async Task<DeviceDetailDto?> GetDeviceDetailAsync(string mediaDrmId)
    {
        // A non-success status gives null. mediaDrmId is used in the path unescaped.
        var r = await (await AuthClientAsync()).GetAsync($"api/devices/{mediaDrmId}");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<DeviceDetailDto>();
    }

    // --- Pairing codes ---
    public async Task<PairingCodeResponse?> GeneratePairingCodeAsync()
    {
        // Asks the server for a new pairing code with an empty body. A failure gives null.
        var r = await (await AuthClientAsync()).PostAsync("api/devices/pairing-code", null);
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<PairingCodeResponse>();
    }

    public async Task<PairingCodeStatusResponse?> GetPairingCodeStatusAsync(string code)
    {
        // Polls the state of a code returned by GeneratePairingCodeAsync. The code is inserted
        // into the path as given.
        var r = await (await AuthClientAsync()).GetAsync($"api/devices/pairing-code/{code}/status");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<PairingCodeStatusResponse>();
    }

    // ─── Notifications (cloche du header) ───

    public async Task<List<NotificationDto>> GetNotificationsAsync() =>
        await (await AuthClientAsync()).GetFromJsonAsync<List<NotificationDto>>("api/notifications")
        ?? new List<NotificationDto>();

    /// <summary>
    /// The response is not checked, so a failed status is silent. Only exceptions reach the caller.
    /// </summary>
    public async Task MarkNotificationReadAsync(Guid id) =>
        await (await AuthClientAsync()).PostAsync($"api/notifications/{id}/read", null);

    /// <summary>
    /// As with a single notification, only exceptions report failure.
    /// </summary>
    public async Task MarkAllNotificationsReadAsync() =>
        await (await AuthClientAsync()).PostAsync("api/notifications/read-all", null);

    // ─── Mon activation (cloche / bienvenue / préférences) ───

    public async Task<SubscriptionStatusDto?> GetSubscriptionStatusAsync()
    {
        // A non-success status gives null rather than an exception.
        var r = await (await AuthClientAsync()).GetAsync("api/subscription/status");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<SubscriptionStatusDto>();
    }

    /// <summary>Signale au serveur que le rappel d'essai a été vu.</summary>
    public async Task DismissTrialReminderAsync() =>
        await (await AuthClientAsync()).PostAsync("api/subscription/trial-reminder", null);

    public async Task<ShopPrefsDto?> GetShopPrefsAsync()
    {
        // Any failure, status or exception, gives null.
        try { return await (await AuthClientAsync()).GetFromJsonAsync<ShopPrefsDto>("api/subscription/shop-prefs"); }
        catch { return null; }
    }

    // Enregistre les préférences du shop. Null + message d'erreur en cas de refus
    // ou de panne.
    public async Task<(ShopPrefsDto? Res, string? Erreur)> UpdateShopPrefsAsync(ShopPrefsUpdateDto req)
    {
        // The server's "error" text is preferred. Without one, a generic save message is used, and
        // an exception gives the connection message.
        try
        {
            var r = await (await AuthClientAsync()).PutAsJsonAsync("api/subscription/shop-prefs", req);
            if (!r.IsSuccessStatusCode) return (null, await ReadErrorAsync(r) ?? "Enregistrement impossible.");
            return (await r.Content.ReadFromJsonAsync<ShopPrefsDto>(), null);
        }
        catch { return (null, "Connexion impossible."); }
    }

    /// <summary>
    /// Vérifie maintenant (POST api/subscription/verify) et renvoie l'état frais du serveur.
    /// Unauthorized vrai : session refusée (HTTP 401 ou état « needs_user »).
    /// </summary>
    public async Task<(SubscriptionStatusDto? Status, string? Error, LockConflictInfo? Conflict, bool Unauthorized)> VerifyNowAsync()
    {
        // Checks run in order: success, then 409 lock conflict, then 401, then the error body. The
        // POST itself has no catch, so a network exception propagates.
        var r = await (await AuthClientAsync()).PostAsync("api/subscription/verify", null);
        if (r.IsSuccessStatusCode)
            return (await r.Content.ReadFromJsonAsync<SubscriptionStatusDto>(), null, null, false);

        // Un autre poste tient le verrou (409) : renvoie le conflit pour l'afficher.
        if (r.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            try
            {
                var c = await r.Content.ReadFromJsonAsync<LockConflictInfo>();
                // The body counts as a conflict only when it parses and LockConflict is true.
                // Otherwise, or on a parse error, the fixed message below is returned.
                if (c is { LockConflict: true }) return (null, null, c, false);
            }
            catch { }
            return (null, "Un autre poste est déjà actif pour ce compte.", null, false);
        }

        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return (null, null, null, true);

        var (msg, code) = await ReadErrorDetailAsync(r);
        // The second value is the body's "state" field. A refusal whose state is "needs_user" is
        // reported as Unauthorized, like a 401, instead of as an error message.
        if (code == "needs_user") return (null, null, null, true);
        // Used when the body has no "error" text, including bodies that are empty or not JSON.
        return (null, msg ?? "Connexion au serveur impossible. Vérifiez votre connexion Internet, puis réessayez.", null, false);
    }

    /// <summary>
    /// A non-success status throws. A null body becomes an empty list.
    /// </summary>
    public async Task<List<PaymentMethodDto>> GetPaymentMethodsAsync() =>
        await (await AuthClientAsync()).GetFromJsonAsync<List<PaymentMethodDto>>("api/subscription/payment-methods")
        ?? new List<PaymentMethodDto>();

    public async Task<ActivationOptionsDto?> GetActivationOptionsAsync()
    {
        // A non-success status gives null.
        var r = await (await AuthClientAsync()).GetAsync("api/activation/options");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<ActivationOptionsDto>();
    }

    // Null en cas de succès, sinon le message d'erreur.
    public async Task<string?> StartActivationAsync(string plan)
    {
        // Null means success. Otherwise the result is the server's "error" text.
        var r = await (await AuthClientAsync()).PostAsJsonAsync("api/activation/start",
            new ActivationStartRequest { Plan = plan });
        if (r.IsSuccessStatusCode) return null;
        return await ReadErrorAsync(r);
    }

    // Code USSD d'activation pour le plan choisi ; en cas d'échec, le message d'erreur.
    public async Task<(ActivationUssdResponse? Res, string? Erreur)> BuildActivationUssdAsync(string plan, string? deviceId, int slotIndex)
    {
        // plan, deviceId and slotIndex are sent as given. On failure Res is null and Erreur holds
        // the server's "error" text.
        var r = await (await AuthClientAsync()).PostAsJsonAsync("api/activation/ussd",
            new ActivationUssdRequest { Plan = plan, DeviceId = deviceId, SlotIndex = slotIndex });
        if (r.IsSuccessStatusCode) return (await r.Content.ReadFromJsonAsync<ActivationUssdResponse>(), null);
        return (null, await ReadErrorAsync(r));
    }

    // ─── Licence desktop : essai ou code d'activation ───

    public async Task<(AccountLicenseDto? Status, string? Error, string? State)> GetDesktopLicenseAsync()
    {
        // On success only Status is set. On failure Error and State come from the body's "error"
        // and "state" fields, so the caller can branch on the state code.
        var r = await (await AuthClientAsync()).GetAsync("api/license/status");
        if (r.IsSuccessStatusCode)
            return (await r.Content.ReadFromJsonAsync<AccountLicenseDto>(), null, null);
        var (msg, state) = await ReadErrorDetailAsync(r);
        return (null, msg, state);
    }

    // Démarre l'essai pour le type de licence choisi.
    public async Task<(AccountLicenseDto? Status, string? Error, string? State)> StartDesktopTrialAsync(string licenseKind)
    {
        // The anonymous object serialises as {"licenseKind": ...}. Failures return the body's
        // error and state, like GetDesktopLicenseAsync.
        var r = await (await AuthClientAsync()).PostAsJsonAsync("api/license/start-trial", new { licenseKind });
        if (r.IsSuccessStatusCode)
            return (await r.Content.ReadFromJsonAsync<AccountLicenseDto>(), null, null);
        var (msg, state) = await ReadErrorDetailAsync(r);
        return (null, msg, state);
    }

    // Bascule l'essai vers un autre type de licence.
    public async Task<(AccountLicenseDto? Status, string? Error, string? State)> SwitchDesktopTrialAsync(string licenseKind)
    {
        // Same request shape and result handling as StartDesktopTrialAsync, on the switch
        // endpoint.
        var r = await (await AuthClientAsync()).PostAsJsonAsync("api/license/switch-trial", new { licenseKind });
        if (r.IsSuccessStatusCode)
            return (await r.Content.ReadFromJsonAsync<AccountLicenseDto>(), null, null);
        var (msg, state) = await ReadErrorDetailAsync(r);
        return (null, msg, state);
    }

    // MVola : démarre le paiement côté serveur (POST api/mvola/pay).
    public async Task<(MvolaInitiateResponse? Res, string? Erreur)> InitiateMvolaPayAsync(MvolaInitiateRequest request)
    {
        // On failure Erreur is the body's "error" text and may be null when the body has none.
        var r = await (await AuthClientAsync()).PostAsJsonAsync("api/mvola/pay", request);
        if (!r.IsSuccessStatusCode)
        {
            var err = await ReadErrorAsync(r);
            return (null, err);
        }
        var res = await r.Content.ReadFromJsonAsync<MvolaInitiateResponse>();
        return (res, null);
    }

    // Statut d'une transaction MVola ; null si la réponse n'est pas un succès.
    public async Task<MvolaStatusDto?> GetMvolaStatusAsync(Guid transactionId)
    {
        // Polled with the transaction id returned when the payment was started.
        var r = await (await AuthClientAsync()).GetAsync($"api/mvola/status/{transactionId}");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadFromJsonAsync<MvolaStatusDto>();
    }

    // Activation par code. `deviceId` et `surface` (défaut desktop) sont transmis au serveur.
    public async Task<(AccountLicenseDto? Status, string? Error, string? State)> RedeemDesktopLicenseAsync(
        string code, string? deviceId = null, string surface = "desktop")
    {
        // surface defaults to "desktop". deviceId may be null and is sent as is.
        var r = await (await AuthClientAsync()).PostAsJsonAsync("api/license/redeem",
            new RedeemLicenseRequest { Code = code, Surface = surface, DeviceId = deviceId });
        if (r.IsSuccessStatusCode)
            return (await r.Content.ReadFromJsonAsync<AccountLicenseDto>(), null, null);
        // 429 is checked before the body is read, so it always gives this fixed message with a
        // null state.
        if (r.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return (null, "Trop de tentatives. Réessayez dans une heure.", null);
        var (msg, state) = await ReadErrorDetailAsync(r);
        return (null, msg, state);
    }

    // Lit { error, state } du corps de la réponse d'erreur.
    private static async Task<(string? Msg, string? State)> ReadErrorDetailAsync(HttpResponseMessage r)
    {
        try
        {
            // A missing property stays null. A parse error, a root that is not an object, or a
            // non-string value throws inside the try and gives (null, null).
            using var doc = System.Text.Json.JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            string? msg = null, state = null;
            if (doc.RootElement.TryGetProperty("error", out var e)) msg = e.GetString();
            if (doc.RootElement.TryGetProperty("state", out var s)) state = s.GetString();
            return (msg, state);
        }
        catch { return (null, null); }
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage r)
    {
        try
        {
            // Reads only the "error" field. Any parse failure or missing field gives null.
            var json = await r.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString();
        }
        catch { }
        return null;
    }
}
