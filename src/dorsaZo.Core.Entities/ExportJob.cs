namespace dorsaZo.Core.Entities;

/// <summary>
/// A file-export job. It runs ON the local AgentPOS (which owns the data), so the
/// web Exporter only creates one here and reads the finished file back — it never
/// holds the ventes itself. Status goes Pending → Processing → Completed | Failed.
/// </summary>
public class ExportJob
{
    /// <summary>External handle (GUID minus dashes) the web polls and downloads by.</summary>
    public string JobId { get; set; } = "";

    /// <summary>
    /// The phone account this job exports — it only ever sees that account's ventes.
    /// The desktop is Windows-auth, so the web can't be trusted to scope the request;
    /// the desktop filters by this instead of accepting any account.
    /// </summary>
    public string AccountPhone { get; set; } = "";

    /// <summary>Pending | Processing | Completed | Failed.</summary>
    public string Status { get; set; } = "Pending";

    public string Format { get; set; } = "XLSX";   // CSV | XLSX
    public string DataType { get; set; } = "Ventes";
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }

    /// <summary>
    /// Set in UTC at construction, so jobs sort by request time without time-zone conversion.
    /// </summary>
    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }

    public string FileName { get; set; } = "";
    /// <summary>
    /// Starts at 0, and a job that never completes keeps that count.
    /// </summary>
    public int RecordCount { get; set; }
    public string? Columns { get; set; }        // comma-separated field keys, e.g. "Id,ServiceName,Amount"
    /// <summary>
    /// Nullable but initialized to empty, so a new job carries an empty string rather than null.
    /// Readers should test for both.
    /// </summary>
    public string? ErrorMessage { get; set; } = "";
}
