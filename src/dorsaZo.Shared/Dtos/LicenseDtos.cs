using System.Text.Json;

namespace dorsaZo.Shared.Dtos;

/// <summary>Options JSON partagées pour la sérialisation des licences (camelCase).</summary>
public static class LicenseJson
{
    /// <summary>
    /// Shared instance so every licence payload serializes with identical camelCase keys; reusing
    /// one JsonSerializerOptions also avoids rebuilding its metadata cache on each call.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

public class LicenseMeta
{
    public string Product { get; set; } = "";
}

/// <summary>Types de licence connus et leurs libellés d'affichage.</summary>
public static class LicenseProducts
{
    public const string MobileLocal = "MobileLocal";
    public const string MobileCloud = "MobileCloud";
    public const string DesktopLocal = "DesktopLocal";
    public const string DesktopCloud = "DesktopCloud";
    public const string MobileCloudYearly = "MobileCloudYearly";
    public const string DesktopCloudYearly = "DesktopCloudYearly";

    /// <summary>
    /// Lists only the non-yearly desktop kinds, so DesktopCloudYearly is not a member of this
    /// array.
    /// </summary>
    public static readonly string[] PaidDesktopLicenses = { DesktopLocal, DesktopCloud };

    /// <summary>
    /// Lookup is case-sensitive because the default string comparer is used.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DisplayNames = new Dictionary<string, string>
    {
        [MobileLocal] = "MobileLite",
        [MobileCloud] = "MobileCloud",
        [MobileCloudYearly] = "MobileCloud (annuel)",
        [DesktopLocal] = "DesktopLite",
        [DesktopCloud] = "DesktopCloud",
        [DesktopCloudYearly] = "DesktopCloud (annuel)",
    };

    /// <summary>
    /// True for exactly the six known constants; any other string, including "" or a different
    /// casing, is not paid.
    /// </summary>
    public static bool IsPaid(string kind) =>
        kind is MobileLocal or MobileCloud or MobileCloudYearly
            or DesktopLocal or DesktopCloud or DesktopCloudYearly;

    /// <summary>Ramène une variante annuelle à son type de base.</summary>
    public static string BaseKind(string kind) => kind switch
    {
        MobileCloudYearly => MobileCloud,
        DesktopCloudYearly => DesktopCloud,
        _ => kind
    };

    public static bool IsYearly(string kind) =>
        kind is MobileCloudYearly or DesktopCloudYearly;

    /// <summary>
    /// Unknown kinds fall back to the raw kind string, so the result is never null for a non-null
    /// input.
    /// </summary>
    public static string DisplayName(string kind) =>
        DisplayNames.TryGetValue(kind, out var name) ? name : kind;
}

/// <summary>
/// Contenu commun des licences émises par le cloud.
/// </summary>
public abstract class LicensePayload
{
    /// <summary>
    /// Base for cloud-issued licences; only CloudLicensePayload derives from it.
    /// </summary>
    public string LicenseId { get; set; } = "";
    public string Product { get; set; } = "";
    public string AccountPhone { get; set; } = "";
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// Defaults of 30 and 7 days apply whenever the JSON omits these fields.
    /// </summary>
    public int CheckInIntervalDays { get; set; } = 30; // fréquence check-in souhaitée
    /// <summary>
    /// Grace covers both expiry and revocation, so it counts from either event.
    /// </summary>
    public int GracePeriodDays { get; set; } = 7;      // grâce accordée après expiration ou révocation

    /// <summary>
    /// The protected constructor means only subclasses can be built, and deserialization must
    /// target the concrete type.
    /// </summary>
    protected LicensePayload()
    {
    }
}

/// <summary>Licence cloud : ajoute le type, le statut et l'état d'essai.</summary>
public class CloudLicensePayload : LicensePayload
{
    public string LicenseKind { get; set; } = "";
    /// <summary>
    /// Starts as "none", the same sentinel LicenseStatusDto and AccountLicenseDto use for "no
    /// licence".
    /// </summary>
    public string LicenseStatus { get; set; } = "none";
    public bool IsTrial { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public DateTime? GraceStartedAt { get; set; }
    public string? MachineId { get; set; }
    /// <summary>
    /// Defaults to 300 when the JSON omits the field.
    /// </summary>
    public int TrialSalesLimit { get; set; } = 300;
}

/// <summary>Licence d'un appareil telle que renvoyée par le serveur.</summary>
public class DeviceLicenseDto
{
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// With no kind sent the licence reads as MobileLocal, which IsPaid counts as paid.
    /// </summary>
    public string LicenseKind { get; set; } = LicenseProducts.MobileLocal;
    public string Status { get; set; } = "none";
    public DateTime? TrialStartedAt { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public DateTime? PurchasedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? LicenseBlob { get; set; }
    /// <summary>
    /// Server clock at response time, so clients can compute remaining time without trusting the
    /// device clock.
    /// </summary>
    public DateTime ServerTimeUtc { get; set; }
}

public class DeviceRedeemRequest
{
    public string Code { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public class RedeemLicenseRequest
{
    public string Code { get; set; } = "";
    /// <summary>
    /// Nullable here, unlike DeviceRedeemRequest.DeviceId, so a code can be redeemed with no device
    /// attached.
    /// </summary>
    public string? DeviceId { get; set; }
    /// <summary>
    /// Empty by default, so the caller must set it.
    /// </summary>
    public string Surface { get; set; } = "";
}

/// <summary>Conflit de verrou : un autre desktop est déjà enregistré sur le compte.</summary>
public class LockConflictInfo
{
    public bool LockConflict { get; set; }
    public string ExistingDesktopId { get; set; } = "";
    /// <summary>
    /// Null when the registration time is not known.
    /// </summary>
    public DateTime? RegisteredAt { get; set; }
}

public class LoginRequest
{
    public string Phone { get; set; } = "";
    public string PinHash { get; set; } = "";
    /// <summary>MachineGuid du desktop — identifiant stable, ne pas changer à la réinstallation.</summary>
    public string DesktopDeviceId { get; set; } = "";
    /// <summary>
    /// Separate from DesktopDeviceId: this field carries the calling device's own id.
    /// </summary>
    public string DeviceId { get; set; } = "";
    /// <summary>True si l'utilisateur a confirmé la reprise forcée après un LockConflict (409).</summary>
    public bool Takeover { get; set; }
}

public class RegisterRequest
{
    /// <summary>Alias de connexion du compte à créer (distinct des alias d'identité).</summary>
    public string? LoginAlias { get; set; }
    public string Phone { get; set; } = "";
    public string PinHash { get; set; } = "";
}

public class RefreshTokenRequest
{
    /// <summary>Jeton opaque renvoyé au login/handshake.</summary>
    public string RefreshToken { get; set; } = "";
}

public class CreateCloudAccountRequest
{
    public string? LoginAlias { get; set; }
    public string Phone { get; set; } = "";
    public string PinHash { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
}

public class CreateAccountWithCodeRequest
{
    public string? LoginAlias { get; set; }
    public string Phone { get; set; } = "";
    public string PinHash { get; set; } = "";
    public string Code { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>'desktop' | 'mobile'.</summary>
    public string Surface { get; set; } = "mobile";
}

/// <summary>
/// Création + activation d'un compte cloud avec licence d'essai (sans code
/// pairing). Le cloud valide les conditions d'éligibilité avant d'émettre.
/// </summary>
public class CreateCloudAccountWithTrialRequest
{
    public string? LoginAlias { get; set; }
    public string Phone { get; set; } = "";
    public string PinHash { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>'MobileCloud' | 'DesktopCloud' — produit cloud obligatoire (pas Local).</summary>
    public string LicenseKind { get; set; } = LicenseProducts.MobileCloud;
}

public class DeviceDetailDto
{
    public string MediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string KioskName { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime PairedAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public int PendingSalesCount { get; set; }
    public List<SimInfoDto> Sims { get; set; } = new();
    public List<SaleInfoDto> RecentSales { get; set; } = new();
}

public class LicenseStatusDto
{
    /// <summary>
    /// "none" mirrors the LicenseStatus default in CloudLicensePayload.
    /// </summary>
    public string State { get; set; } = "none";
    public DateTime? IssuedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// Plain int with no range check; the DTO does not prevent negative values.
    /// </summary>
    public int DaysRemaining { get; set; }
    public int GraceDaysRemaining { get; set; }
    public int CheckInIntervalDays { get; set; }
    public int GracePeriodDays { get; set; }

    /// <summary>Kind de la licence active ('MobileLocal' | 'MobileCloud'), null si aucune licence POS.</summary>
    public string? LicenseKind { get; set; }

    /// <summary>Status DeviceLicense brut ('trial' | 'active' | 'expired' | 'revoked' | 'none').</summary>
    public string? LicenseStatus { get; set; }

    /// <summary>true si l'état actuel dérive d'un trial (pas d'un abonnement actif).</summary>
    public bool IsTrial { get; set; }

    /// <summary>Fin du trial — null si pas en état trial.</summary>
    public DateTime? TrialEndsAt { get; set; }

    /// <summary>Quota usage 'X/Y du trial plafond' — null si pas en état trial.</summary>
    public int? TrialSalesUsed { get; set; }
    /// <summary>
    /// Paired with TrialSalesUsed; both are null together outside trial.
    /// </summary>
    public int? TrialSalesLimit { get; set; }

    public DateTime? TrialSubscribedAt { get; set; }

    /// <summary>Le trial a-t-il déjà été converti en paiement ? Pilote le rappel "DÉBUT DU TRIAL" (vu une seule fois).</summary>
    public bool TrialReminderShown { get; set; }
}
