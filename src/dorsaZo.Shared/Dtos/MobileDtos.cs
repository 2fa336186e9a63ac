using System.Text.Json;

namespace dorsaZo.Shared.Dtos;

// DTOs pour les endpoints côté mobile (/api/device/login, /api/device/sims, /api/device/sales).
// Le mobile s'authentifie par numéro de téléphone + PIN (shop account).

/// <summary>Paiement local d'une vente (liste Payments de SaleDto).</summary>
public class PaymentDto
{
    public string LocalId { get; set; } = "";
    /// <summary>
    /// Links the payment to SaleDto.LocalId of its parent sale.
    /// </summary>
    public string SaleLocalId { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Vente enregistrée par un appareil.</summary>
public class SaleDto
{
    public string LocalId { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Fees { get; set; }
    public decimal EstimatedBonus { get; set; }
    /// <summary>
    /// Null until the real bonus is known; EstimatedBonus holds the estimate meanwhile.
    /// </summary>
    public decimal? ActualBonus { get; set; }
    public string Status { get; set; } = "";
    public string Reference { get; set; } = "";
    /// <summary>
    /// Refers to a SimInfoDto.LocalId on the same device.
    /// </summary>
    public string SimCardId { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string? CustomerContactState { get; set; }
    public DateTime? CustomerContactResolvedAt { get; set; }
    public List<PaymentDto> Payments { get; set; } = new();
}

/// <summary>Méthodes de paiement disponibles depuis le desktop.</summary>
public class PaymentMethodDto
{
    /// <summary>Opérateur (ex: Airtel, Orange, Telma).</summary>
    public string OperatorName { get; set; } = "";
    /// <summary>Service associé (ex: Airtel Money, Porte-monnaie).</summary>
    public string ServiceName { get; set; } = "";
    /// <summary>Numéro à utiliser pour le paiement.</summary>
    public string BrivoliaNumber { get; set; } = "";
}
