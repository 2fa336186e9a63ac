namespace dorsaZo.Desktop.Data;

/// <summary>
/// Transaction de paiement confirmée.
/// </summary>
public class DesktopPaymentTransaction
{
    /// <summary>
    /// Primary key; the type sets no default, so Guid.Empty is stored unless a value is assigned.
    /// </summary>
    public System.Guid Id { get; set; }

    /// <summary>Montant confirmé du paiement.</summary>
    public decimal Amount { get; set; }

    /// <summary>Devise du paiement (ex: "Ar").</summary>
    public string Currency { get; set; } = "Ar";

    /// <summary>Opérateur Mobile Money utilisé pour le paiement.</summary>
    public string MobileMoneyOperator { get; set; } = "";

    /// <summary>Horodatage de confirmation du paiement.</summary>
    public System.DateTime ConfirmedAt { get; set; }

    /// <summary>Début de la période.</summary>
    public System.DateTime PeriodStart { get; set; }

    /// <summary>Fin de la période.</summary>
    public System.DateTime PeriodEnd { get; set; }
}
