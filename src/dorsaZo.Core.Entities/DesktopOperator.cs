namespace dorsaZo.Core.Entities;

/// <summary>
/// Mirrors the web <c>Operator</c> entity. Owns the services / transfer configs
/// the customer picks from when opening a sale.
/// </summary>
public class DesktopOperator
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string ColorPrimary { get; set; } = "";
    public string ColorSecondary { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Starts as an empty list, so an operator loaded without its services shows none rather than
    /// null.
    /// </summary>
    public List<DesktopService> Services { get; set; } = new();
}

/// <summary>
/// Mirrors the web <c>Service</c> entity (a mobile money product, e.g. Wallet).
/// </summary>
public class DesktopService
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string Name { get; set; } = "";
    public string DefaultSender { get; set; } = "";
    /// <summary>
    /// A new service is an ETOPUP product unless a type is set.
    /// </summary>
    public string Type { get; set; } = "ETOPUP";
    public bool IsActive { get; set; } = true;
    public string UssdTransferTemplate { get; set; } = "";
    public string UssdBalanceCode { get; set; } = "";
    public string ColorPrimary { get; set; } = "";
    public string ColorSecondary { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// default! only silences the nullable warning; this stays null until the operator is loaded or
    /// assigned.
    /// </summary>
    public DesktopOperator Operator { get; set; } = default!;
}
