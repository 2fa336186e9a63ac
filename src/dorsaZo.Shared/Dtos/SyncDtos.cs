using System.Text.Json;

namespace dorsaZo.Shared.Dtos;

/// <summary>Préférences du desktop (réduction dans la zone de notification, lancement au démarrage).</summary>
public class ShopPrefsDto
{
    /// <summary>
    /// Defaults to true when the field is missing, unlike LaunchOnStartup, which defaults to false.
    /// </summary>
    public bool MinimizeToTray { get; set; } = true;
    public bool LaunchOnStartup { get; set; }
}

/// <summary>PATCH partiel — null = on ne touche pas, valeur = on applique.</summary>
public class ShopPrefsUpdateDto
{
    /// <summary>
    /// Null leaves the stored value unchanged, so a false value has to be sent explicitly.
    /// </summary>
    public bool? MinimizeToTray { get; set; }
    public bool? LaunchOnStartup { get; set; }
}

/// <summary>Carte SIM d'un appareil.</summary>
public class SimInfoDto
{
    public string LocalId { get; set; } = "";
    /// <summary>
    /// SIM slot index on the device; the DTO does not limit its range.
    /// </summary>
    public int SlotIndex { get; set; }
    public string OperatorName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
}

/// <summary>Changement de l'alias de connexion du compte.</summary>
public class SetLoginAliasRequest
{
    /// <summary>Nouvel alias de connexion.</summary>
    public string? LoginAlias { get; set; }
}

/// <summary>Plan d'abonnement.</summary>
public class SubscriptionPlanDto
{
    public string Plan { get; set; } = "";         // "monthly"
    public string Label { get; set; } = "";        // "Mensuel"
    public decimal Amount { get; set; }
    /// <summary>
    /// Length of one billing period in days.
    /// </summary>
    public int PeriodDays { get; set; }
    public bool Recommended { get; set; }
}
