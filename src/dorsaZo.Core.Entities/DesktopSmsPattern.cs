namespace dorsaZo.Core.Entities;

/// <summary>
/// Mirrors the web <c>SmsPattern</c> entity (a regex that parses a PDV message
/// into operation + amount). <see cref="Id"/> matches the web <c>Key</c> so rows
/// reconcile without an extra mapping column.
/// </summary>
public class DesktopSmsPattern
{
    public Guid Id { get; set; }
    public string ServiceName { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string ParsingRegex { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int Priority { get; set; }
    /// <summary>
    /// With these defaults, a new pattern is an inbound sale pattern unless set otherwise.
    /// </summary>
    public string Direction { get; set; } = "Inbound";
    public string Kind { get; set; } = "Sale";
    public DateTime UpdatedAt { get; set; }
}
