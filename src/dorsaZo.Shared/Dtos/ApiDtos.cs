using System;
using System.Collections.Generic;

namespace dorsaZo.Shared.Dtos;

// === Tarifs publics ===

public class PublicLicensePriceDto
{
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string Period { get; set; } = "";
    /// <summary>
    /// Money is a decimal so amounts such as 0.10 are held exactly; a double would round them.
    /// </summary>
    public decimal Amount { get; set; }
    public string Description { get; set; } = "";
}

// === Ventes et SMS ===

public class SmsTransactionDto
{
    public string LocalId { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Body { get; set; } = "";
    public string SmsHash { get; set; } = "";
    public DateTime ReceivedAt { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Non-nullable strings start as "", so a new instance or a payload that omits them gives empty
/// strings, never null; only the ?-typed members can be null.
/// </summary>
public class SaleInfoDto
{
    public Guid Id { get; set; }
    public string LocalId { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Reference { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime SyncedAt { get; set; }
    public decimal Amount { get; set; }
    public decimal Fees { get; set; }
    public decimal EstimatedBonus { get; set; }
    public decimal TotalPaid { get; set; }
    /// <summary>
    /// Nullable, unlike EstimatedBonus, so an absent bonus stays distinct from a bonus of zero.
    /// </summary>
    public decimal? ActualBonus { get; set; }
    public string? CustomerContactState { get; set; }
    public DateTime? CustomerContactResolvedAt { get; set; }
}

public class SaleDetailDto
{
    public string LocalId { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Reference { get; set; } = "";
    public string SimLocalId { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public decimal Amount { get; set; }
    public decimal Fees { get; set; }
    public decimal TotalPaid { get; set; }
    public int? SimSlotIndex { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public List<PaymentDto> Payments { get; set; } = new();
}

public class PaginatedResult<T>
{
    public List<T> Items { get; set; } = new();
    /// <summary>
    /// Set independently of Items, so it need not equal Items.Count.
    /// </summary>
    public int TotalCount { get; set; }
}

// === Notifications ===

public class NotificationDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string? ActionRoute { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
}

// === Exports ===

public class ExportJobDto
{
    public string JobId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Format { get; set; } = "";
    public string FileName { get; set; } = "";
    public DateTime RequestedAt { get; set; }
    /// <summary>
    /// Nullable, unlike RequestedAt, so an unset completion is null rather than DateTime.MinValue.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public int RecordCount { get; set; }
}

public class ExportRequestDto
{
    public string Format { get; set; } = "";
    public string DataType { get; set; } = "";
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    /// <summary>
    /// Nullable, so an absent column list stays distinct from an empty array.
    /// </summary>
    public string[]? Columns { get; set; }
}

// === Authentification ===

public class LoginResponse
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string AccountPhone { get; set; } = "";
    public string AccountAlias { get; set; } = "";
    public string DesktopDeviceId { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}
