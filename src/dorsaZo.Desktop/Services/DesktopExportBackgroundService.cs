/*
 * Polls the database every 30 seconds for export jobs still marked Pending and runs them one after
 * another. Each job is marked Processing, announced to the SignalR group local_{AccountPhone}, and
 * filled from sales, SMS transactions or both, filtered by the job's date range. The rows are
 * built as column-name dictionaries and written as CSV or XLSX under exports/{AccountPhone}. The
 * job is then marked Completed, an ExportReady push is sent and a notification is stored. A job
 * that throws is marked Failed with the exception message. Each cycle uses its own DI scope, and
 * every status change is saved through that cycle's DbContext.
 */
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Traite les jobs d'export en attente toutes les 30 secondes.
/// Génère un fichier CSV ou XLSX dans le sous-dossier propre au compte pro
/// et notifie l'employé via SignalR quand le fichier est prêt.
/// </summary>
public class DesktopExportBackgroundService : BackgroundService
{
    /// <summary>
    /// Sales columns used when the job names none. Rows are built in the order of the column list,
    /// so this order is also the column order of the output file.
    /// </summary>
    private static readonly string[] AllVentesColumns =
    [
        "Type", "Date", "Opérateur", "Article", "Opération", "Montant", "Frais",
        "Bonus estimé", "Bonus réel", "Téléphone", "Nom", "TypeProduit",
        "Statut", "Référence", "LocalId"
    ];

    /// <summary>
    /// Transaction columns used when a Transactions-only job names none, and always for the
    /// transaction part of a "Les deux" export.
    /// </summary>
    private static readonly string[] AllTransColumns =
    [
        "Type", "LocalId", "Date", "Expéditeur", "Montant", "SmsHash"
    ];

    /// <summary>
    /// A new scope is created for each polling cycle, so the scoped DbContext and
    /// NotificationService live only for that cycle.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Pushes ExportProcessing and ExportReady to the group local_{AccountPhone}, so only clients
    /// of the job's account receive them.
    /// </summary>
    private readonly IHubContext<SyncHub, ISyncHubClient> _hub;

    public DesktopExportBackgroundService(IServiceScopeFactory scopeFactory,
                                           IHubContext<SyncHub, ISyncHubClient> hub)
    {
        _scopeFactory = scopeFactory;
        _hub = hub;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The scope is disposed at the end of each try block, so a failed cycle does not
                // carry its tracked entities into the next one.
                using var scope         = _scopeFactory.CreateScope();
                var db                  = scope.ServiceProvider.GetRequiredService<DesktopDbContext>();
                var notifications       = scope.ServiceProvider.GetRequiredService<NotificationService>();

                // Loads all pending jobs at once. They are handled one at a time in the order the
                // query returns them.
                var pendingJobs = await db.ExportJobs
                    .Where(j => j.Status == "Pending")
                    .ToListAsync(stoppingToken);

                foreach (var job in pendingJobs)
                {
                    // Saved before any work starts, so the job's stored state shows it is under
                    // way and a later Pending query will not select it again.
                    job.Status = "Processing";
                    await db.SaveChangesAsync(stoppingToken);

                    // A failing job (its start pushed, its work, or a stop on the way) is marked
                    // Failed with the exception message, and the loop moves on to the next job.
                    try
                    {
                        await _hub.Clients.Group($"local_{job.AccountPhone}")
                            .ExportProcessing(job.JobId);
                        await ProcessJobAsync(db, job, stoppingToken, notifications);
                    }
                    catch (Exception ex)
                    {
                        job.Status = "Failed";
                        job.ErrorMessage = ex.Message;
                        // Uses CancellationToken.None so the Failed status is still saved when the
                        // failure was caused by the stop token itself.
                        await db.SaveChangesAsync(CancellationToken.None);
                    }
                }
            }
            catch { /* Ignorer les erreurs globales pour ne pas arrêter le service */ }

            // Waits 30 seconds even after an error. When the service stops, the delay throws and
            // ExecuteAsync ends.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }

    // ── Traitement d'un job ─────────────────────────────────────────────────

    private async Task ProcessJobAsync(DesktopDbContext db, ExportJob job,
                                        CancellationToken ct, NotificationService notifications)
    {
        // Each account phone gets its own subfolder under the application's exports directory, and
        // it is created if it does not exist.
        var baseExportsDir = Path.Combine(AppContext.BaseDirectory, "exports");
        var dir = Path.Combine(baseExportsDir, job.AccountPhone);
        Directory.CreateDirectory(dir);

        // A UTC timestamp with second precision makes repeated exports of the same type produce
        // distinct file names.
        var dateSuffix = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // Any format other than exactly "CSV" produces an xlsx file.
        var ext = job.Format == "CSV" ? "csv" : "xlsx";

        // Columns holds a JSON string array. A null field or a JSON null gives an empty array, and
        // an empty array means the full default column set.
        var selectedColumns = job.Columns is null
            ? Array.Empty<string>()
            : JsonSerializer.Deserialize<string[]>(job.Columns) ?? Array.Empty<string>();

        // Sales count plus transaction count. Only the "Les deux" completions report this total.
        int totalCount = 0;

        // Collecter les feuilles/fichiers à produire
        var sheets = new Dictionary<string, object>();

        // A "Ventes" job finishes inside this block. "Les deux" continues to the transaction block
        // with the sales rows either already written to the CSV or kept for the workbook.
        if (job.DataType is "Ventes" or "Les deux")
        {
            var sales = await QuerySalesAsync(db, job, ct);
            // The selected columns apply to sales whenever any were given, including for "Les
            // deux".
            var cols  = selectedColumns.Length > 0 ? selectedColumns : AllVentesColumns;
            var rows  = BuildVentesRows(sales, cols);
            totalCount += sales.Count;

            if (job.DataType == "Ventes")
            {
                var fn = $"ventes_{dateSuffix}.{ext}";
                // The job is completed right after the file is written, and returning skips the
                // transaction and workbook steps.
                await WriteFileAsync(Path.Combine(dir, fn), rows, job.Format, ct);
                await CompleteJobAsync(db, job, "Ventes", sales.Count, fn, ct, notifications);
                return;
            }
            else
            {
                // CSV has no sheets, so both data types go into one file, the sales then the
                // transactions, each with its header; XLSX keeps the rows for one workbook.
                if (job.Format == "CSV")
                    await WriteFileAsync(Path.Combine(dir, $"lesdeux_{dateSuffix}.{ext}"), rows, job.Format, ct);
                else
                    sheets["Ventes"] = rows;
            }
        }

        if (job.DataType is "Transactions" or "Les deux")
        {
            // The same date range is applied, but to ReceivedAt rather than CreatedAt.
            var transactions = await QueryTransactionsAsync(db, job, ct);
            // With "Les deux" the named columns are the sales ones: transactions keep their full set.
            var cols = selectedColumns.Length > 0 && job.DataType == "Transactions" ? selectedColumns : AllTransColumns;
            var rows = BuildTransRows(transactions, cols);
            totalCount += transactions.Count;

            if (job.DataType == "Transactions")
            {
                var fn = $"transactions_{dateSuffix}.{ext}";
                await WriteFileAsync(Path.Combine(dir, fn), rows, job.Format, ct);
                await CompleteJobAsync(db, job, "Transactions", transactions.Count, fn, ct, notifications);
                return;
            }
            else
            {
                if (job.Format == "CSV")
                {
                    // append: true adds the transaction rows, with their own header line, after
                    // the sales rows already written to the same lesdeux file.
                    await WriteFileAsync(Path.Combine(dir, $"lesdeux_{dateSuffix}.{ext}"),
                        rows, job.Format, ct, append: true);
                    // The reported count is the total, for example 12 sales plus 5 transactions
                    // gives 17.
                    await CompleteJobAsync(db, job, "Les deux", totalCount,
                        $"lesdeux_{dateSuffix}.{ext}", ct, notifications);
                    return;
                }
                // For XLSX the transaction rows become a second sheet next to the "Ventes" sheet.
                sheets["Transactions"] = rows;
            }
        }

        // Seul cas restant : "Les deux" en XLSX ? fichier unique multi-feuilles
        if (job.DataType == "Les deux" && job.Format != "CSV")
        {
            // Reached only for "Les deux" in XLSX, since every other handled combination has
            // already returned.
            var fileName = $"lesdeux_{dateSuffix}.{ext}";
            var filePath = Path.Combine(dir, fileName);
            var config = new OpenXmlConfiguration
            {
                FastMode = true,
                EnableAutoWidth = true,
                MinWidth = 15
            };
            // Each dictionary entry becomes one worksheet named by its key, holding that entry's
            // rows.
            await MiniExcel.SaveAsAsync(filePath, sheets, configuration: config, cancellationToken: ct);
            await CompleteJobAsync(db, job, "Les deux", totalCount, fileName, ct, notifications);
        }
    }

    // ── Requêtes ─────────────────────────────────────────────────────────────

    private static async Task<List<SaleRecord>> QuerySalesAsync(DesktopDbContext db, ExportJob job,
                                                                  CancellationToken ct)
    {
        // Keeps only sales with a DeviceMediaDrmId. Both date bounds are inclusive, either can be
        // absent to leave that side open, and results are newest first.
        var q = db.SaleRecords
            .Where(s => s.DeviceMediaDrmId != null);
        if (job.DateFrom.HasValue) q = q.Where(s => s.CreatedAt >= job.DateFrom.Value);
        if (job.DateTo.HasValue) q = q.Where(s => s.CreatedAt <= job.DateTo.Value);
        return await q.OrderByDescending(s => s.CreatedAt).ToListAsync(ct);
    }

    private static async Task<List<SmsTransactionRecord>> QueryTransactionsAsync(
        DesktopDbContext db, ExportJob job, CancellationToken ct)
    {
        // Same filtering as sales: a DeviceMediaDrmId is required, the ReceivedAt bounds are
        // inclusive, and results are newest first.
        var q = db.SmsTransactionRecords.Where(t => t.DeviceMediaDrmId != null);
        if (job.DateFrom.HasValue) q = q.Where(t => t.ReceivedAt >= job.DateFrom.Value);
        if (job.DateTo.HasValue) q = q.Where(t => t.ReceivedAt <= job.DateTo.Value);
        return await q.OrderByDescending(t => t.ReceivedAt).ToListAsync(ct);
    }

    // ── Construction des lignes pour MiniExcel ──────────────────────────────

    private static string OperationLabel(string op) => op switch
    {
        "Transfer"   => "Transfert",
        "Deposit"    => "Dépôt",
        "Withdrawal" => "Retrait",
        "Purchase"   => "Vente crédit",
        _            => op
    };

    /// <summary>
    /// Builds one dictionary per sale, keyed in the order of cols. A column name that is not
    /// recognised still gets a key with a null value, so for example cols ["Date","X"] yields an
    /// empty X column.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildVentesRows(
        List<SaleRecord> sales, string[] cols) =>
        sales.Select(s =>
        {
            var row = new Dictionary<string, object?>();
            // Raw OperationType values are translated through OperationLabel, a blank customer
            // name becomes null, and dates use the yyyy-MM-dd HH:mm:ss format.
            foreach (var col in cols)
                row[col] = col switch
                {
                    "Type" => "Vente",
                    "Date" => s.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    "Opérateur" => s.OperatorName,
                    "Article" => s.ServiceName,
                    "Opération" => OperationLabel(s.OperationType),
                    "Montant" => s.Amount,
                    "Frais" => s.Fees,
                    "Bonus estimé" => s.EstimatedBonus,
                    "Bonus réel" => s.ActualBonus,
                    "Téléphone" => s.PhoneNumber,
                    "Nom" => string.IsNullOrWhiteSpace(s.CustomerName) ? null : s.CustomerName,
                    "TypeProduit" => s.ProductType,
                    "Statut" => s.Status,
                    "Référence" => s.Reference,
                    "LocalId" => s.LocalId,
                    _ => null
                };
            return row;
        }).ToList();

    /// <summary>
    /// Same row shape as the sales rows, but over the transaction fields and dated by ReceivedAt.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildTransRows(
        List<SmsTransactionRecord> transactions, string[] cols) =>
        transactions.Select(t =>
        {
            var row = new Dictionary<string, object?>();
            foreach (var col in cols)
                row[col] = col switch
                {
                    "Type" => "Transaction",
                    "LocalId" => t.LocalId,
                    "Date" => t.ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    "Expéditeur" => t.Sender,
                    "Montant" => t.Amount,
                    "SmsHash" => t.SmsHash,
                    _ => null
                };
            return row;
        }).ToList();

    // ── Complétion / notification ────────────────────────────────────────────

    private async Task CompleteJobAsync(DesktopDbContext db, ExportJob job, string dataType,
                                         int count, string fileName,
                                         CancellationToken ct,
                                         NotificationService notifications)
    {
        // All completion fields are saved before the ExportReady push, so a client that reacts to
        // the push finds the job already Completed with its file name.
        job.Status = "Completed";
        job.CompletedAt = DateTime.UtcNow;
        job.RecordCount = count;
        job.FileName = fileName;
        await db.SaveChangesAsync(ct);

        await _hub.Clients.Group($"local_{job.AccountPhone}")
            .ExportReady(job.JobId);

        // The plural "s" is added only when count is above 1, so 0 and 1 both read
        // "enregistrement". The text uses the job's own DataType and Format.
        await notifications.CreateAsync(job.AccountPhone, "export_ready",
            "Export prêt",
            $"{job.DataType} — {count} enregistrement{(count > 1 ? "s" : "")} ({job.Format})",
            "/export");
    }

    // ── Écriture de fichier ───────────────────────────────────────────────────

    private async Task WriteFileAsync(string filePath,
                                       List<Dictionary<string, object?>> records,
                                       string format,
                                       CancellationToken ct,
                                       bool append = false)
    {
        // Only "CSV" takes this branch. Every other format value is written as XLSX.
        if (format == "CSV")
        {
            // CSV via CsvHelper à partir d'une liste de
            // Dictionary<string, object?>. Les clés deviennent les en-têtes.
            // Point-virgule comme séparateur + UTF-8 BOM pour une ouverture
            // propre dans Excel FR.
            var csvCfg = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ";",
                Encoding  = System.Text.Encoding.UTF8
            };

            // Encoding.UTF8 writes the BOM at the start of the file; unless appending, an existing
            // file of the same name is overwritten.
            await using var writer = new StreamWriter(filePath, append, System.Text.Encoding.UTF8);
            await using var csv = new CsvWriter(writer, csvCfg);
            // CsvHelper writes dynamic objects (keys as headers, in order) but can't map a Dictionary.
            await csv.WriteRecordsAsync(records.Select(r =>
            {
                IDictionary<string, object?> row = new System.Dynamic.ExpandoObject();
                foreach (var (key, value) in r) row[key] = value;
                return (object)row;
            }), ct);
        }
        else
        {
            // XLSX via MiniExcel.
            var config = new OpenXmlConfiguration
            {
                FastMode = true,
                EnableAutoWidth = true,
                MinWidth = 15
            };
            // MiniExcel takes the list of dictionaries directly, using the keys of the rows as
            // header cells.
            await MiniExcel.SaveAsAsync(filePath, records, configuration: config, cancellationToken: ct);
        }
    }
}
