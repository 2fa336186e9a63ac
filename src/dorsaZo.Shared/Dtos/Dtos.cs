/*
 * Declares the data-transfer classes for sign-in, consolidated sales and their payments, device
 * configuration, update manifests, dashboard counters, LAN discovery and relayed USSD activation.
 * Every class holds only auto-properties with no logic, so any rule on a value lives in the code
 * that reads it. Most non-nullable strings start as an empty string, and every list or dictionary
 * starts as an empty instance, so an object deserialized without those fields still has empty
 * values instead of null. Nullable properties are the ones where "not set" must stay distinct from
 * zero or empty, such as the tariff fees and bonuses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace dorsaZo.Shared.Dtos;

// === Authentification ===

public class CloudLoginRequest
{
    public string Phone { get; set; } = "";
    // Identifiant alternatif (alias). Le téléphone reste l'identifiant canonique.
    public string? LoginAlias { get; set; }
    public string PinHash { get; set; } = "";
    /// <summary>
    /// Restore and Takeover default to false, so a request that omits them is read as a plain
    /// sign-in with neither flag set.
    /// </summary>
    public bool Restore { get; set; }
    public bool Takeover { get; set; }
}

public class CancelSubscriptionRequest
{
    public string PinHash { get; set; } = "";
    public string PinSalt { get; set; } = "";
}

// === Consolidation ===

public class ConsolidatedSaleDto
{
    /// <summary>
    /// The sync ingestion uses this same pair of fields, LocalId and DeviceMediaDrmId, as its
    /// duplicate key on SaleDto.
    /// </summary>
    public string LocalId { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string ServiceName { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string OperationType { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Fees { get; set; }
    public decimal EstimatedBonus { get; set; }
    /// <summary>
    /// Unlike EstimatedBonus, this is nullable, so a missing actual bonus stays distinct from a
    /// bonus of zero.
    /// </summary>
    public decimal? ActualBonus { get; set; }
    public string PhoneNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string Reference { get; set; } = "";
    public string? CustomerContactState { get; set; }
    public DateTime? CustomerContactResolvedAt { get; set; }
    public DateTime SyncedAt { get; set; }
    public string SimLocalId { get; set; } = "";
    public int? SimSlotIndex { get; set; }
    public string SimPhoneNumber { get; set; } = "";
    /// <summary>
    /// PaymentStatus and TotalPaid are stored next to Payments, and nothing in this class keeps
    /// them in step. With PaymentStatusCalculator, Amount 10000, Fees 200 and payments totalling
    /// 5000 give a total due of 10200 and the status "PARTIAL".
    /// </summary>
    public string PaymentStatus { get; set; } = "";
    public List<PaymentDto> Payments { get; set; } = new();
    public decimal TotalPaid { get; set; }
}

// === Activation ===

public class ActivationStartRequest
{
    public string Plan { get; set; } = "";
}

public class CloudAcceptedSalesDto
{
    public List<string> LocalIds { get; set; } = new();
}

// === Structures SIM ===

public class SimProfileDto
{
    public string DeviceId { get; set; } = "";
    public List<SimInfoDto> Sims { get; set; } = new();
}

// === Configuration ===

public class DeviceConfigDto
{
    /// <summary>
    /// Every new configuration starts with the currency "Ar" unless the payload sets another value.
    /// </summary>
    public string Currency { get; set; } = "Ar";
    public List<OperatorConfigDto> Operators { get; set; } = new();
    public List<ServiceConfigDto> Services { get; set; } = new();
    public List<SmsPatternConfigDto> Patterns { get; set; } = new();
    public List<ServiceOperationConfigDto> ServiceOperations { get; set; } = new();
    public List<TariffBracketDto> Tariffs { get; set; } = new();
}

public class OperatorConfigDto
{
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public string ColorPrimary { get; set; } = "";
    public string ColorSecondary { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class ServiceConfigDto
{
    public string OperatorName { get; set; } = "";
    public string Name { get; set; } = "";
    public string DefaultSender { get; set; } = "";
    /// <summary>
    /// The service type defaults to "ETOPUP", and services start active.
    /// </summary>
    public string Type { get; set; } = "ETOPUP";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// A template in this form can be passed to UssdCodeBuilder.Build, which replaces {montant} and
    /// {numero} in it.
    /// </summary>
    public string UssdTransferTemplate { get; set; } = "";
    public string UssdBalanceCode { get; set; } = "";
    public string ColorPrimary { get; set; } = "";
    public string ColorSecondary { get; set; } = "";
    public string Notes { get; set; } = "";
}

public class SmsPatternConfigDto
{
    public int Priority { get; set; }
    public string ServiceName { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string ParsingRegex { get; set; } = "";
    public bool IsActive { get; set; } = true;

    // Provenance SMS. Défauts neutres : un JSON d'un client en retard (sans ce champ)
    // reçoit "Inbound" + "Sale" — donc comportement historique inchangé.
    public string Direction { get; set; } = "Inbound";
    /// <summary>
    /// The accepted values are the constants in SmsKinds, and SmsKinds.Normalize reads a blank Kind
    /// as "Sale".
    /// </summary>
    public string Kind { get; set; } = "Sale";
}

public class ServiceOperationConfigDto
{
    public string ServiceName { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string UssdCode { get; set; } = "";
    public string InstructionText { get; set; } = "";
    public decimal FeeFixed { get; set; }
    public decimal FeePercent { get; set; }
    public decimal BonusPercent { get; set; }
    public bool IsActive { get; set; } = true;
}

public class TariffBracketDto
{
    public string ServiceName { get; set; } = "";
    public decimal Min { get; set; }
    public decimal Max { get; set; }
    /// <summary>
    /// Each fee is nullable, so an undefined fee for a bracket is not the same as a fee of 0.
    /// </summary>
    public decimal? WithdrawalFee { get; set; }
    public decimal? DepositProximityFee { get; set; }
    public decimal? DepositDistanceFee { get; set; }
    public decimal? TransferSubscriberFee { get; set; }
    public decimal? TransferOtherOperatorFee { get; set; }
    // Bonus : part versée par l'opérateur. null = non défini.
    public decimal? WithdrawalBonus { get; set; }
    public decimal? DepositBonus { get; set; }
    public decimal? TransferBonus { get; set; }
}

// === Mises à jour ===

public class AppVersionDto
{
    public string Version { get; set; } = "";
    /// <summary>
    /// The Version string can be checked against an installed version with
    /// VersionCompare.IsNewerThan.
    /// </summary>
    public Dictionary<string, DownloadEntryDto> Downloads { get; set; } = new();
}

public class DownloadEntryDto
{
    public string Url { get; set; } = "";
    public long Size { get; set; }
}

// === Tableau de bord ===

public class DashboardStatsDto
{
    public int SalesToday { get; set; }
    public decimal SalesTodayAmount { get; set; }
    public decimal SalesYesterdayAmount { get; set; }
    public decimal BonusToday { get; set; }
    public int ActiveDevices { get; set; }
    public int TotalDevices { get; set; }
    public int SyncAlerts { get; set; }
    public int PendingTransactions { get; set; }
}

// === Auto-découverte LAN ===

public class DesktopInfoDto
{
    /// <summary>
    /// Unlike the other classes, every string here is nullable with no default, so a missing field
    /// deserializes as null.
    /// </summary>
    public string? Ip { get; set; }
    public int Port { get; set; }
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? AccountPhone { get; set; }
    public string? DeviceId { get; set; }
    public string? NetworkName { get; set; }
    public string? InterfaceName { get; set; }
    public bool IsOnboarded { get; set; }
    public bool CloudLinked { get; set; }
}

// === Activation par USSD relayé ===

public class ActivationOptionsDto
{
    public List<SubscriptionPlanDto> Plans { get; set; } = new();
    public List<ActivationRelayDeviceDto> Devices { get; set; } = new();
}

public class ActivationRelayDeviceDto
{
    public string MediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTime? LastSeenAt { get; set; }
    public List<ActivationRelaySimDto> Sims { get; set; } = new();
}

public class ActivationRelaySimDto
{
    public int SlotIndex { get; set; }
    public string OperatorName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    /// <summary>
    /// UnavailableReason is nullable and is only meaningful when Available is false.
    /// </summary>
    public bool Available { get; set; }
    public string? UnavailableReason { get; set; }
}

public class ActivationUssdRequest
{
    public string Plan { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public int SlotIndex { get; set; }
}

public class ActivationUssdResponse
{
    public string UssdCode { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string EfahanposNumber { get; set; } = "";
    public decimal Amount { get; set; }
    public string PlanLabel { get; set; } = "";
}
