using System.Text.Json;

namespace dorsaZo.Shared.Dtos;

/// <summary>
/// Statut de l'abonnement, vu depuis le desktop ou le mobile.
/// </summary>
public class SubscriptionStatusDto
{
    /// <summary>"active" | "grace" | "locked"</summary>
    public string Status { get; set; } = "active";

    /// <summary>Plan actif ("monthly" | "annual") ou null si aucun plan configuré.</summary>
    public string? Plan { get; set; }

    /// <summary>Fin de la période courante (UTC).</summary>
    public DateTime? CurrentPeriodEndsAt { get; set; }

    /// <summary>Début de la période de grâce (null si actif).</summary>
    public DateTime? GraceStartedAt { get; set; }

    /// <summary>Dernière sauvegarde cloud (null si jamais fait).</summary>
    public DateTime? LastBackupAt { get; set; }

    /// <summary>Nombre max de devices autorisés par le plan.</summary>
    public int MaxDevices { get; set; } = 2;

    /// <summary>Nombre de devices actuellement actifs.</summary>
    public int ActiveDeviceCount { get; set; }

    /// <summary>Montant du prochain paiement en Ariary.</summary>
    public decimal NextPaymentAmount { get; set; } = 5000m;

    /// <summary>Liste des paiements passés, du plus récent au plus ancien.</summary>
    public List<PaymentTransactionDto> Payments { get; set; } = new();

    /// <summary>true si le serveur supporte les paiements.</summary>
    public bool CanPay { get; set; }

    /// <summary>true si le serveur est en mode test.</summary>
    public bool IsTestMode { get; set; }

    /// <summary>Heure du serveur (UTC) au moment de la lecture — point de référence pour les calculs de décompte device.</summary>
    public DateTime ServerTimeUtc { get; set; }

    /// <summary>Licence device agrégée. Null si le compte n'a aucune DeviceLicense Active/Trial.</summary>
    public LicenseStatusDto? DesktopLicenseStatus { get; set; }

    /// <summary>Licence du compte (Account-level). Null si compte jamais couvert.</summary>
    public AccountLicenseDto? AccountLicense { get; set; }

    /// <summary>
    /// Début du paiement MVola en attente ; le bandeau affiche un compte à rebours
    /// dérivé de cette valeur. Null si pas de versement MVola pending.
    /// </summary>
    public DateTime? PaymentPendingAt { get; set; }

    /// <summary>Quota de ventes du mois en cours. Null pour un compte en essai gratuit.</summary>
    public QuotaUsageDto? QuotaUsage { get; set; }

    /// <summary>Alias du compte.</summary>
    public string AccountAlias { get; set; } = "";
}

/// <summary>État du quota du mois : plafond calculé, consommation.</summary>
public class QuotaUsageDto
{
    /// <summary>Plafond de ventes du mois.</summary>
    public int Quota { get; set; }

    /// <summary>Ventes consommées sur le mois en cours.</summary>
    public int Used { get; set; }

    /// <summary>Ratio Used / Quota — base du décompte et de l'alerte.</summary>
    public double Ratio { get; set; }

    /// <summary>Alerte dès que le ratio atteint ou dépasse ce seuil (0.8 = 80%).</summary>
    public double AlertThreshold { get; set; } = 0.8;

    /// <summary>
    /// Strictly greater: Used == Quota is not over quota, so with Quota 100 and Used 100 neither
    /// flag blocks.
    /// </summary>
    public bool IsOverQuota => Used > Quota;
    /// <summary>
    /// Ratio is taken as sent, not recomputed from Used/Quota. Example: Used 80, Quota 100, Ratio
    /// 0.8 gives Alert true; at Used 101 IsOverQuota wins and Alert is false.
    /// </summary>
    public bool Alert => !IsOverQuota && Ratio >= AlertThreshold;
}

/// <summary>
/// Paiement passé — affichage uniquement.
/// </summary>
public class PaymentTransactionDto
{
    public Guid Id { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// "Ar" is the Ariary symbol, matching the currency in the amount fields.
    /// </summary>
    public string Currency { get; set; } = "Ar";
    public DateTime ConfirmedAt { get; set; }
    /// <summary>
    /// PeriodStart and PeriodEnd bound the period this payment covers.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string MobileMoneyOperator { get; set; } = "";
}

/// <summary>
/// Licence trial/paiement du compte (Account-level).
/// </summary>
public class AccountLicenseDto
{
    /// <summary>Kind de la licence du compte.</summary>
    public string LicenseKind { get; set; } = LicenseProducts.MobileLocal;

    /// <summary>État courant : "none" | "trial" | "active" | "expired" | "revoked".</summary>
    public string Status { get; set; } = "none";
    public bool IsTrial { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public DateTime? SubscribedAt { get; set; }
    public DateTime? CurrentPeriodEndsAt { get; set; }

    /// <summary>Debut de la periode de grace (null = pas en grace).</summary>
    public DateTime? GraceStartedAt { get; set; }
    public DateTime? PurchasedAt { get; set; }

    /// <summary>Montant du prochain paiement.</summary>
    public decimal NextPaymentAmount { get; set; }

    /// <summary>
    /// Days of grace allowed after GraceStartedAt; zero when unset.
    /// </summary>
    public int GracePeriodDays { get; set; }

    /// <summary>
    /// Vrai seulement si une période payée a déjà démarré —
    /// distingue un trial actif/expiré d'un paiement réel sans changer Status dans les deux cas.
    /// </summary>
    public bool HasPaidPeriod { get; set; }

    /// <summary>
    /// Nullable; null when no machine id is carried.
    /// </summary>
    public string? MachineId { get; set; }
    /// <summary>Licence signée du compte. Null si le compte n'a jamais été couvert.</summary>
    public string? LicenseBlob { get; set; }
    public DateTime ServerTimeUtc { get; set; }

    /// <summary>
    /// Trial already converted to a paid subscription? Drives the "DÉBUT DU TRIAL" reminder
    /// so it shows exactly once.
    /// This ONLY controls the reminder; the license authorization is NEVER gated on it.
    /// </summary>
    public bool TrialReminderShown { get; set; }

    /// <summary>Plafond de ventes du trial.</summary>
    public int? TrialSalesLimit { get; set; }

    /// <summary>Ventes consommées sur le trial (comptées côté serveur, pas par les compteurs locaux).</summary>
    public int? TrialSalesUsed { get; set; }
}

/// <summary>Demande d'initiation d'un paiement MVola.</summary>
public class MvolaInitiateRequest
{
    public string LicenseKind { get; set; } = "";

    /// <summary>"purchase" | "subscription".</summary>
    public string Operation { get; set; } = "purchase";

    /// <summary>Numéro MVola du payeur.</summary>
    public string PayerMsisdn { get; set; } = "";

    public string DeviceId { get; set; } = "";

    /// <summary>Identifiant de corrélation fourni par le client (facultatif).</summary>
    public Guid? CorrelationId { get; set; }
}

/// <summary>État MVola initiation depuis le mobile, renvoyé par POST mvola-initiate.</summary>
public class MvolaInitiateResponse
{
    /// <summary>Identifiant de corrélation renvoyé par l'API marchande.</summary>
    public string ServerCorrelationId { get; set; } = "";

    /// <summary>Kind de la licence ciblée par l'initiation ("MobileCloud" | "DesktopCloud"),
    /// renvoyé en miroir de la requête.</summary>
    public string LicenseKind { get; set; } = "";

    /// <summary>Opération initiée — "purchase" | "subscription". Miroir de la requête.</summary>
    public string Operation { get; set; } = "purchase";

    /// <summary>Montant du paiement initié.</summary>
    public decimal Amount { get; set; }

    /// <summary>Identifiant de la PaymentTransaction côté serveur.</summary>
    public Guid PaymentTransactionId { get; set; }

    /// <summary>Statut courant de la transaction MVola.</summary>
    public string Status { get; set; } = "Pending";
}

/// <summary>Statut d'une transaction MVola renvoyé au client mobile.</summary>
public class MvolaStatusDto
{
    /// <summary>
    /// Defaults to "Pending" until the server reports a final state.
    /// </summary>
    public string Status { get; set; } = "Pending";
    /// <summary>Kind de la licence ciblée par l'initiation ("MobileCloud" | "DesktopCloud").</summary>
    public string LicenseKind { get; set; } = "";
    /// <summary>"purchase" | "subscription" — même valeur qu'à l'initiation, renvoyé en miroir.</summary>
    public string Operation { get; set; } = "purchase";
    public decimal Amount { get; set; }
    public DateTime? PeriodEnd { get; set; }
    /// <summary>Message d'erreur explicite, null sinon.</summary>
    public string? Error { get; set; }

    /// <summary>
    /// Identifiant de la PaymentTransaction côté serveur.
    /// </summary>
    public Guid PaymentTransactionId { get; set; }
}

/// <summary>Webhook MVola envoyé par MVola au serveur — endpoint public, sans authentification tenant.</summary>
public class MvolaWebhookPayload
{
    public string ServerCorrelationId { get; set; } = "";
    public string TransactionStatus { get; set; } = "";
    /// <summary>
    /// Passed through as received from MVola.
    /// </summary>
    public string ObjectReference { get; set; } = "";
}

/// <summary>DTO public de pricing — exposé par GET /api/payment/pricing.</summary>
public class PublicPricingDto
{
    public string Currency { get; set; } = "Ar";
    /// <summary>
    /// MaxDevices and LanMaxDevices both default to 30; MobileCloud is capped at 1 and a trial at
    /// 2.
    /// </summary>
    public int MaxDevices { get; set; } = 30;
    /// <summary>
    /// Zero when the server does not set it.
    /// </summary>
    public int TrialDays { get; set; }

    /// <summary>Nombre max de devices sur le réseau local.</summary>
    public int LanMaxDevices { get; set; } = 30;

    /// <summary>Plafond d'appareils mobiles sur MobileCloud.</summary>
    public int MobileCloudMaxDevices { get; set; } = 1;
    public int TrialMaxDevices { get; set; } = 2;
    public bool MvolaEnabled { get; set; }

    /// <summary>Numero MVola affiche dans la modale d'aide de paiement MVola — vide si non configure.</summary>
    public string SupportPhone { get; set; } = "";

    /// <summary>Prix par licence — base de calcul côté client (toggle plan → montant).</summary>
    public List<PublicLicensePriceDto> Licenses { get; set; } = new();
}

/// <summary>Paramètres de quota de la grille tarifaire.</summary>
public class QuotaPricingDto
{
    public int BaseQuota { get; set; }
    /// <summary>
    /// The same 0.8 default as QuotaUsageDto.AlertThreshold, so both agree when unset.
    /// </summary>
    public double AlertThreshold { get; set; } = 0.8;
    public int MaxDevices { get; set; } = 30;
}

/// <summary>Statistiques des ventes locales.</summary>
public class SalesStatsDto
{
    /// <summary>Nombre total de ventes locales (en attente de push + déjà synchronisées).</summary>
    public int TotalCount { get; set; }

    /// <summary>Somme de toutes les ventes locales.</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Cumul des bonus estimés.</summary>
    public decimal TotalBonus { get; set; }

    /// <summary>Ventes encore impayées.</summary>
    public int UnpaidCount { get; set; }

    /// <summary>Reste à payer cumulé côté client (Amount − paiements locaux).</summary>
    public decimal UnpaidRemaining { get; set; }
}

/// <summary>Résultat du commit de vente — distingue quota dépassé d'un échec réseau/serveur.</summary>
public class MirrorCommitResult
{
    /// <summary>
    /// Check QuotaExceeded and TrialCapExceeded before treating !Succeeded as a network failure.
    /// </summary>
    public bool Succeeded { get; set; }
    public bool QuotaExceeded { get; set; }
    /// <summary>État du quota après commit — null si le quota n'a pas pu être calculé, ou hors plan facturé (trial).</summary>
    public QuotaUsageDto? Quota { get; set; }
    /// <summary>Vrai quand le commit est refusé parce que le trial a atteint sa limite.</summary>
    public bool TrialCapExceeded { get; set; }
}
