// Stand-in for the vendor cloud, which can't be had here: a small local server that answers only what
// the desktop and its UI call (CloudApiClient, CloudConnectionService, InfoController, the update
// check, the download stats), in the shapes they read. Sign-in checks real credentials; the licence
// endpoints always refuse; MVola payments stay pending for ever. Prices, plans, payment methods and the
// version document come from the JSON files beside it; accounts, sessions, backups, revocations, payments
// and download counts are stored in one JSON file under the DataDir setting.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Payments;
using QRCoder;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5100");
var cfg = builder.Configuration;
var dataDir = cfg["DataDir"] ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dorsaZoCloudStandIn");
var store = new Store(Path.Combine(dataDir, "state.json"));
var pricing = Store.ReadFile<PublicPricingDto>(Path.Combine(AppContext.BaseDirectory, "pricing.json"));
var plans = Store.ReadFile<List<SubscriptionPlanDto>>(Path.Combine(AppContext.BaseDirectory, "plans.json"));
var paymentMethods = Store.ReadFile<List<PaymentMethodDto>>(Path.Combine(AppContext.BaseDirectory, "payment-methods.json"));
var versionFile = Path.Combine(AppContext.BaseDirectory, "version.json");
var baseQuota = 1000;

var app = builder.Build();

// ---------------- public: sign-in, pricing, download stats, version document ----------------

app.MapPost("/api/accounts/from-desktop", (FromDesktopRequest r) =>
{
    var phone = LoginAliasRules.Digits(r.Phone);
    var alias = LoginAliasRules.Normalize(r.LoginAlias);
    if (!LoginAliasRules.IsPhone(phone) || string.IsNullOrEmpty(r.PinHash))
        return Error(400, "Numéro de téléphone ou code PIN manquant.");
    if (LoginAliasRules.Validate(alias) is { } aliasError) return Error(400, aliasError);
    lock (store)
    {
        if (store.Data.Accounts.Any(a => a.Phone == phone)) return Error(409, "Ce compte existe déjà.");
        if (alias != "" && store.Data.Accounts.Any(a => a.Alias == alias)) return Error(409, "Cet identifiant est déjà pris.");
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var account = new Account
        {
            Phone = phone, Alias = alias, PinSalt = salt, PinHash = HashPin(r.PinHash, salt),
            ActiveDesktopId = r.DesktopDeviceId, DesktopRegisteredAt = DateTime.UtcNow,
        };
        store.Data.Accounts.Add(account);
        var result = Issue(account, r.DesktopDeviceId);
        store.Save();
        return Results.Ok(result);
    }
});

app.MapPost("/api/auth/login", (LoginRequest r) =>
{
    lock (store)
    {
        // The identifier is a phone when it reads as one, otherwise the login alias.
        var account = LoginAliasRules.IsPhone(r.Phone)
            ? store.Data.Accounts.FirstOrDefault(a => a.Phone == LoginAliasRules.Digits(r.Phone))
            : store.Data.Accounts.FirstOrDefault(a => a.Alias != "" && a.Alias == LoginAliasRules.Normalize(r.Phone));
        if (account is null || !VerifyPin(r.PinHash, account))
            return Error(401, "Identifiant ou code PIN incorrect.");
        if (account.ActiveDesktopId != r.DesktopDeviceId)
        {
            if (account.ActiveDesktopId != "" && !r.Takeover)
                return Results.Json(new LockConflictInfo
                {
                    LockConflict = true, ExistingDesktopId = account.ActiveDesktopId, RegisteredAt = account.DesktopRegisteredAt,
                }, statusCode: 409);
            account.ActiveDesktopId = r.DesktopDeviceId;
            account.DesktopRegisteredAt = DateTime.UtcNow;
        }
        var result = Issue(account, r.DesktopDeviceId);
        store.Save();
        return Results.Ok(result);
    }
});

app.MapPost("/api/auth/refresh", (RefreshTokenRequest r) =>
{
    lock (store)
    {
        foreach (var account in store.Data.Accounts)
        {
            var session = account.Sessions.FirstOrDefault(s => s.RefreshToken == r.RefreshToken && s.RefreshExpiresAt > DateTime.UtcNow);
            if (session is null) continue;
            account.Sessions.Remove(session);
            var result = Issue(account, session.DesktopId);
            store.Save();
            return Results.Ok(result);
        }
        return Error(401, "Session expirée.");
    }
});

app.MapGet("/api/subscription/public-pricing", () => pricing);

app.MapGet("/api/stats/downloads", () => { lock (store) return Results.Ok(store.Data.Downloads); });

app.MapPost("/api/stats/download", (DownloadStat r) =>
{
    if (string.IsNullOrWhiteSpace(r.File)) return Error(400, "Fichier manquant.");
    lock (store)
    {
        store.Data.Downloads[r.File] = store.Data.Downloads.GetValueOrDefault(r.File) + 1;
        store.Save();
    }
    return Results.Ok();
});

// The version document sits beside the downloads, where the desktop's update check reads it.
app.MapGet("/downloads/version.json", (HttpContext ctx) =>
{
    var doc = Store.ReadFile<AppVersionDto>(versionFile);
    foreach (var entry in doc.Downloads.Values.Where(e => e.Url.StartsWith('/')))
        entry.Url = BaseUrl(ctx) + entry.Url;
    return doc;
});

// ---------------- everything below needs a bearer token ----------------

var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
{
    var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    lock (store)
    {
        var found = store.Data.Accounts
            .SelectMany(a => a.Sessions.Select(s => (Account: a, Session: s)))
            .FirstOrDefault(x => token != "" && x.Session.AccessToken == token && x.Session.AccessExpiresAt > DateTime.UtcNow);
        if (found.Account is null) return Error(401, "Jeton d'accès absent ou expiré.");
        ctx.HttpContext.Items["account"] = found.Account;
        ctx.HttpContext.Items["session"] = found.Session;
    }
    return await next(ctx);
});

// Billing: the account is locked, with no paid period.
api.MapGet("/subscription/status", (HttpContext ctx) =>
{
    lock (store)
    {
        var a = Acc(ctx);
        return new SubscriptionStatusDto
        {
            Status = "locked",
            Plan = null,
            LastBackupAt = a.LastBackupAt,
            MaxDevices = 0,
            ActiveDeviceCount = Devices(a).Count(d => d.Status == "Active"),
            NextPaymentAmount = pricing.Licenses.FirstOrDefault(l => l.Kind == LicenseProducts.DesktopCloud)?.Amount ?? 0,
            CanPay = false,
            ServerTimeUtc = DateTime.UtcNow,
            PaymentPendingAt = a.Payments.Where(p => p.Status == MvolaPaymentStatus.Pending).Select(p => (DateTime?)p.CreatedAt).Max(),
            QuotaUsage = Quota(a),
            AccountAlias = a.Alias,
        };
    }
});
api.MapGet("/subscription/plans", () => plans);
api.MapGet("/subscription/payment-methods", () => paymentMethods);
api.MapPost("/subscription/trial-reminder", () => Results.Ok());

// Licences: always refused; no licence or blob is ever issued here.
const string LicenseRefused = "Le serveur de licences n'émet aucune licence : activation impossible.";
api.MapGet("/license/status", () => Error(403, LicenseRefused));
api.MapPost("/license/start-trial", () => Error(403, LicenseRefused));
api.MapPost("/license/switch-trial", () => Error(403, LicenseRefused));
api.MapPost("/license/redeem", () => Error(403, LicenseRefused));

// MVola: the payment is stored Pending and stays so for ever.
api.MapPost("/mvola/pay", (HttpContext ctx, MvolaInitiateRequest r) =>
{
    var price = pricing.Licenses.FirstOrDefault(l => l.Kind == r.LicenseKind);
    if (price is null) return Error(400, "Licence inconnue.");
    if (string.IsNullOrEmpty(r.PayerMsisdn)) return Error(400, "Numéro MVola manquant.");
    var p = new Payment
    {
        Id = Guid.NewGuid(), CorrelationId = Guid.NewGuid().ToString(), LicenseKind = r.LicenseKind, Operation = r.Operation,
        Amount = price.Amount, PayerMsisdn = r.PayerMsisdn, DeviceId = r.DeviceId, Status = MvolaPaymentStatus.Pending, CreatedAt = DateTime.UtcNow,
    };
    lock (store) { Acc(ctx).Payments.Add(p); store.Save(); }
    return Results.Ok(new MvolaInitiateResponse
    {
        ServerCorrelationId = p.CorrelationId, LicenseKind = p.LicenseKind, Operation = p.Operation,
        Amount = p.Amount, PaymentTransactionId = p.Id, Status = p.Status,
    });
});
api.MapGet("/mvola/status/{id:guid}", (HttpContext ctx, Guid id) =>
{
    lock (store)
    {
        var p = Acc(ctx).Payments.FirstOrDefault(x => x.Id == id);
        return p is null ? Error(404, "Transaction inconnue.") : Results.Ok(new MvolaStatusDto
        {
            Status = p.Status, LicenseKind = p.LicenseKind, Operation = p.Operation, Amount = p.Amount, PaymentTransactionId = p.Id,
        });
    }
});

// Mirror: stage, then commit (the committed snapshot is kept); only the active desktop may write.
api.MapPost("/mirror/stage", (HttpContext ctx, MirrorSnapshotDto snapshot) =>
{
    lock (store)
    {
        var a = Acc(ctx);
        if (LockConflict(ctx, a) is { } conflict) return conflict;
        a.Staged = snapshot;
        store.Save();
        return Results.Ok();
    }
});
api.MapPost("/mirror/commit", (HttpContext ctx) =>
{
    lock (store)
    {
        var a = Acc(ctx);
        if (LockConflict(ctx, a) is { } conflict) return conflict;
        if (a.Staged is null) return Error(400, "Aucun instantané en attente.");
        // A sale keeps its stamp while its content is unchanged; a new or changed sale is stamped now.
        var now = DateTime.UtcNow;
        var previous = (a.Committed?.Sales ?? new()).GroupBy(SaleKey).ToDictionary(g => g.Key, g => JsonSerializer.Serialize(g.Last()));
        var stamps = new Dictionary<string, DateTime>();
        foreach (var sale in a.Staged.Sales)
        {
            var key = SaleKey(sale);
            stamps[key] = previous.GetValueOrDefault(key) == JsonSerializer.Serialize(sale) && a.SaleStamps.TryGetValue(key, out var at) ? at : now;
        }
        a.Committed = a.Staged;
        a.Staged = null;
        a.SaleStamps = stamps;
        a.LastBackupAt = now;
        store.Save();
        return Results.Ok(Quota(a));
    }
});
api.MapGet("/mirror/restore", (HttpContext ctx) =>
{
    lock (store)
    {
        var snapshot = Acc(ctx).Committed;
        return snapshot is null ? Error(404, "Aucune sauvegarde pour ce compte.") : Results.Ok(snapshot);
    }
});

api.MapGet("/sync/consolidated-sales", (HttpContext ctx, string? since) =>
{
    DateTime? from = null;
    if (since is not null)
    {
        if (!DateTime.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return Error(400, "Date « since » illisible.");
        from = parsed;
    }
    lock (store)
    {
        var a = Acc(ctx);
        var devices = Devices(a).ToDictionary(d => d.MediaDrmId);
        return Results.Ok((a.Committed?.Sales ?? new())
            .Where(s => from is null || a.SaleStamps.GetValueOrDefault(SaleKey(s)) > from)
            .Select(s =>
            {
                var device = devices.GetValueOrDefault(s.DeviceMediaDrmId);
                var sim = device?.Sims.FirstOrDefault(x => x.LocalId == s.SimCardId);
                var paid = PaymentStatusCalculator.SumPaid(s.Payments);
                return new ConsolidatedSaleDto
                {
                    LocalId = s.LocalId, DeviceMediaDrmId = s.DeviceMediaDrmId, DeviceName = device?.DeviceName ?? "",
                    CustomerName = s.CustomerName, CreatedAt = s.CreatedAt, ServiceName = s.ServiceName, OperatorName = s.OperatorName,
                    ProductType = s.ProductType, OperationType = s.OperationType, Amount = s.Amount, Fees = s.Fees,
                    EstimatedBonus = s.EstimatedBonus, ActualBonus = s.ActualBonus, PhoneNumber = s.PhoneNumber, Status = s.Status,
                    Reference = s.Reference, CustomerContactState = s.CustomerContactState, CustomerContactResolvedAt = s.CustomerContactResolvedAt,
                    SyncedAt = a.SaleStamps.GetValueOrDefault(SaleKey(s)), SimLocalId = s.SimCardId, SimSlotIndex = sim?.SlotIndex,
                    SimPhoneNumber = sim?.PhoneNumber ?? "", Payments = s.Payments, TotalPaid = paid,
                    PaymentStatus = PaymentStatus(s),
                };
            }).ToList());
    }
});

// Devices: the phones of the committed snapshot, with the revocations made here.
api.MapGet("/devices", (HttpContext ctx) => { lock (store) return Devices(Acc(ctx)); });
api.MapGet("/devices/{id}", (HttpContext ctx, string id) =>
{
    lock (store)
    {
        var a = Acc(ctx);
        var d = Devices(a).FirstOrDefault(x => x.MediaDrmId == id);
        if (d is null) return Error(404, "Appareil inconnu.");
        var recent = (a.Committed?.Sales ?? new()).Where(s => s.DeviceMediaDrmId == id).OrderByDescending(s => s.CreatedAt).Take(10);
        return Results.Ok(new DeviceDetailDto
        {
            MediaDrmId = d.MediaDrmId, DeviceName = d.DeviceName, AgentName = d.AgentName, KioskName = d.KioskName, Status = d.Status,
            PairedAt = d.PairedAt, LastSyncAt = d.LastSyncAt, LastSeenAt = d.LastSeenAt, Sims = d.Sims,
            RecentSales = recent.Select(s => new SaleInfoDto
            {
                Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(SaleKey(s)))), LocalId = s.LocalId, DeviceMediaDrmId = s.DeviceMediaDrmId,
                DeviceName = d.DeviceName, ServiceName = s.ServiceName, OperatorName = s.OperatorName, ProductType = s.ProductType,
                OperationType = s.OperationType, PhoneNumber = s.PhoneNumber, CustomerName = s.CustomerName, Status = s.Status,
                Reference = s.Reference, PaymentStatus = PaymentStatus(s), CreatedAt = s.CreatedAt, SyncedAt = a.SaleStamps.GetValueOrDefault(SaleKey(s)), Amount = s.Amount,
                Fees = s.Fees, EstimatedBonus = s.EstimatedBonus, ActualBonus = s.ActualBonus, TotalPaid = PaymentStatusCalculator.SumPaid(s.Payments),
                CustomerContactState = s.CustomerContactState, CustomerContactResolvedAt = s.CustomerContactResolvedAt,
            }).ToList(),
        });
    }
});
api.MapPost("/devices/{id}/revoke", (HttpContext ctx, string id) =>
{
    lock (store)
    {
        var a = Acc(ctx);
        var d = Devices(a).FirstOrDefault(x => x.MediaDrmId == id);
        if (d is null) return Error(404, "Appareil inconnu.");
        // Kept with the pairing date it revokes, so a later re-pairing wins over it.
        a.Revoked[id] = d.PairedAt;
        store.Save();
        return Results.Ok();
    }
});

// A one-time token for a phone to join the account, with its QR code as PNG.
api.MapPost("/accounts/device-link-qr", (HttpContext ctx, DeviceLinkQrRequest r) =>
{
    var token = NewToken();
    var content = $"{QrFormat.Prefix}|{QrFormat.CloudLink}|{token}|{BaseUrl(ctx)}|{r.DeviceName}";
    using var generator = new QRCodeGenerator();
    using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
    return new DeviceLinkQrResponse { Token = token, QrContent = content, QrCodeBase64 = Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(20)) };
});

api.MapPost("/notifications/push", (NotificationDto n) => Results.Ok());

app.Run();

// ---------------- helpers ----------------

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

static string HashPin(string pinHash, string salt) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(salt + pinHash)));

static bool VerifyPin(string pinHash, Account a) => CryptographicOperations.FixedTimeEquals(
    Encoding.UTF8.GetBytes(HashPin(pinHash ?? "", a.PinSalt)), Encoding.UTF8.GetBytes(a.PinHash));

static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

static Account Acc(HttpContext ctx) => (Account)ctx.Items["account"]!;

static string SaleKey(SaleDto s) => s.DeviceMediaDrmId + "|" + s.LocalId;

static string PaymentStatus(SaleDto s) => PaymentStatusCalculator.DeriveStatus(
    s.OperationType, PaymentStatusCalculator.SumPaid(s.Payments), PaymentStatusCalculator.TotalDue(s.Amount, s.Fees, s.OperationType));

static LoginResponse Issue(Account a, string desktopId)
{
    var now = DateTime.UtcNow;
    a.Sessions.RemoveAll(s => s.RefreshExpiresAt <= now);
    var session = new Session
    {
        AccessToken = NewToken(), RefreshToken = NewToken(), DesktopId = desktopId,
        AccessExpiresAt = now.AddHours(1), RefreshExpiresAt = now.AddDays(30),
    };
    a.Sessions.Add(session);
    return new LoginResponse
    {
        AccessToken = session.AccessToken, RefreshToken = session.RefreshToken, AccountPhone = a.Phone,
        AccountAlias = a.Alias, DesktopDeviceId = a.ActiveDesktopId, ExpiresAt = session.AccessExpiresAt,
    };
}

// A desktop other than the account's active one gets the lock conflict the desktop reads.
static IResult? LockConflict(HttpContext ctx, Account a) =>
    ((Session)ctx.Items["session"]!).DesktopId == a.ActiveDesktopId ? null
        : Results.Json(new LockConflictInfo { LockConflict = true, ExistingDesktopId = a.ActiveDesktopId, RegisteredAt = a.DesktopRegisteredAt }, statusCode: 409);

static List<DeviceInfoDto> Devices(Account a)
{
    var today = DateTime.UtcNow.Date;
    var sales = a.Committed?.Sales ?? new();
    return (a.Committed?.Devices ?? new()).Select(d => new DeviceInfoDto
    {
        MediaDrmId = d.MediaDrmId, DeviceName = d.DeviceName, AgentName = d.AgentName, KioskName = d.KioskName,
        Status = a.Revoked.TryGetValue(d.MediaDrmId, out var pairedAt) && d.PairedAt <= pairedAt ? "Revoked" : d.Status,
        PairedAt = d.PairedAt, LastSyncAt = d.LastSyncAt, LastSeenAt = d.LastSeenAt, Sims = d.Sims,
        SalesToday = sales.Count(s => s.DeviceMediaDrmId == d.MediaDrmId && s.CreatedAt.Date == today),
    }).ToList();
}

// Sales of the committed snapshot made this month (UTC), against the monthly quota.
QuotaUsageDto Quota(Account a)
{
    var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
    var used = (a.Committed?.Sales ?? new()).Count(s => s.CreatedAt >= monthStart);
    return new QuotaUsageDto { Quota = baseQuota, Used = used, Ratio = baseQuota == 0 ? 0 : (double)used / baseQuota };
}

// ---------------- state, kept in one JSON file ----------------

sealed class Store(string path)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, WriteIndented = true };

    public State Data { get; } = File.Exists(path) ? ReadFile<State>(path) : new State();

    public static T ReadFile<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json)!;

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(Data, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

sealed class State
{
    public List<Account> Accounts { get; set; } = new();
    public Dictionary<string, int> Downloads { get; set; } = new();
}

sealed class Account
{
    public string Phone { get; set; } = "";
    public string Alias { get; set; } = "";
    public string PinSalt { get; set; } = "";
    /// <summary>Salted SHA-256 of the PIN hash the client sends.</summary>
    public string PinHash { get; set; } = "";
    public string ActiveDesktopId { get; set; } = "";
    public DateTime DesktopRegisteredAt { get; set; }
    public List<Session> Sessions { get; set; } = new();
    public MirrorSnapshotDto? Staged { get; set; }
    public MirrorSnapshotDto? Committed { get; set; }
    public DateTime? LastBackupAt { get; set; }
    /// <summary>When each committed sale ("device|localId") last changed.</summary>
    public Dictionary<string, DateTime> SaleStamps { get; set; } = new();
    /// <summary>Revoked phones, with the pairing date they revoke.</summary>
    public Dictionary<string, DateTime> Revoked { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();
}

sealed class Session
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string DesktopId { get; set; } = "";
    public DateTime AccessExpiresAt { get; set; }
    public DateTime RefreshExpiresAt { get; set; }
}

sealed class Payment
{
    public Guid Id { get; set; }
    public string CorrelationId { get; set; } = "";
    public string LicenseKind { get; set; } = "";
    public string Operation { get; set; } = "";
    public decimal Amount { get; set; }
    public string PayerMsisdn { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

record DownloadStat(string File);
