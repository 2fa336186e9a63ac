/*
 * Seeds one random day with two sales and one SMS from a freshly paired phone, queues five exports
 * of that day through the UI and waits until the background builder has finished them all. The
 * result is cached in a static task, so every test reads the same jobs. The tests check status,
 * record counts, file names, content types and table contents of the downloads. Two more tests
 * insert jobs straight into the database to see downloads refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using MiniExcelLibs;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 6: exports requested by the UI are built in the background, listed and downloaded.
/// The builder wakes every 30 s, so every export these tests read is requested at once and awaited once.</summary>
[Collection("desktop")]
public class ExportsJobTests(DesktopHost host)
{
    /// <summary>
    /// Static because xUnit builds a new test-class instance for each test. The first test to ask
    /// starts Build, and later ones await the same task.
    /// </summary>
    private static Task<(HttpClient Ui, Dictionary<string, ExportJobDto> Jobs)>? _exports;

    private static readonly Dictionary<string, ExportRequestDto> Requests = new()
    {
        // One of each data type and format: exports built in the same second share a file name.
        ["csv"] = new() { Format = "CSV", DataType = "Ventes" },
        ["csv-columns"] = new() { Format = "CSV", DataType = "Transactions", Columns = ["Montant", "LocalId"] },
        ["xlsx-columns"] = new() { Format = "XLSX", DataType = "Ventes", Columns = ["LocalId", "Opération", "Montant"] },
        ["xlsx-sms"] = new() { Format = "XLSX", DataType = "Transactions" },
        ["xlsx-both"] = new() { Format = "XLSX", DataType = "Les deux" },
    };

    /// <summary>Two sales and one SMS on a day of their own, and every export of that day.</summary>
    private Task<(HttpClient Ui, Dictionary<string, ExportJobDto> Jobs)> ExportsAsync() => _exports ??= Build();

    private async Task<(HttpClient, Dictionary<string, ExportJobDto>)> Build()
    {
        var ui = await host.SignedInAsync();
        var device = Station.NewId("ex");
        var phone = await Station.PairedPhoneAsync(host, ui, device);
        // Random.Shared.Next(1500) puts the day somewhere from 2015-01-01 to about four years on,
        // so the exported range is unlikely to hold rows pushed by other tests. For example, 10
        // gives 2015-01-11, exported from 2015-01-11 to 2015-01-12.
        var day = new DateTime(2015, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(Random.Shared.Next(1500));
        var withdrawal = Station.Sale(device, "e1", 3000, day.AddHours(11));
        // e1 at 11:00 is a withdrawal, and e2 at 10:00 is left as Station.Sale makes it. This
        // gives the CSV test its newest-first order and the XLSX test its "Retrait" row.
        withdrawal.OperationType = "Withdrawal";
        await Station.PushAsync(phone, Station.Sale(device, "e2", 1000, day.AddHours(10)), withdrawal);
        (await phone.PostAsJsonAsync("api/sync/sms-transactions", new[] { new SmsTransactionDto { LocalId = "m1",
            DeviceMediaDrmId = device, Sender = "MVola", Body = "Recu", SmsHash = Station.NewId("h"), ReceivedAt = day.AddHours(12), Amount = 500 } }))
            .EnsureSuccessStatusCode();

        var ids = new Dictionary<string, string>();
        foreach (var (key, request) in Requests)
        {
            // Each request object is given this day's range before it is queued, and the job id
            // from the response is kept under the request's key.
            request.DateFrom = day;
            request.DateTo = day.AddDays(1);
            var queued = await ui.PostAsJsonAsync("api/exports", request);
            ids[key] = (await queued.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<ExportJobDto>())!.JobId;
        }
        var jobs = new Dictionary<string, ExportJobDto>();
        await Station.Eventually(async () =>
        {
            var listed = (await ui.GetFromJsonAsync<List<ExportJobDto>>("api/exports"))!;
            foreach (var (key, id) in ids) jobs[key] = listed.Single(j => j.JobId == id);
            // Failed also ends the wait, so a broken export shows up as a wrong Status in the test
            // that reads it rather than as a timeout here.
            return jobs.Values.All(j => j.Status is "Completed" or "Failed");
        }, 70, "the exports built");
        return (ui, jobs);
    }

    private static async Task<(HttpResponseMessage Response, byte[] Body)> DownloadAsync(HttpClient ui, ExportJobDto job)
    {
        var r = await ui.GetAsync($"api/exports/{job.JobId}/download");
        return (r, await r.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Export_CsvOfSales_IsBuiltListedAndDownloaded()
    {
        var (ui, jobs) = await ExportsAsync();
        var job = jobs["csv"];
        Assert.Equal(("Completed", 2), (job.Status, job.RecordCount));
        Assert.Matches(@"^ventes_\d{8}_\d{6}\.csv$", job.FileName);

        var (response, body) = await DownloadAsync(ui, job);
        Assert.Equal("text/csv", response.EnsureSuccessStatusCode().Content.Headers.ContentType!.MediaType);
        Assert.Equal(job.FileName, response.Content.Headers.ContentDisposition!.FileName);
        // The header line, then one line per sale: three lines for the two sales of the day.
        var lines = CsvLines(body);
        Assert.Equal(SalesColumns.Replace(',', ';'), lines[0]);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Vente;", lines[1]);
        Assert.EndsWith(";e1", lines[1]); // newest first
    }

    /// <summary>The columns chosen, in their order, or every column of the data type by default; XLSX
    /// "Les deux" is one workbook with a sheet per data type.</summary>
    [Theory]
    [InlineData("csv-columns", null, "Montant,LocalId", 1, "500")]
    [InlineData("xlsx-columns", null, "LocalId,Opération,Montant", 2, "e1,Retrait,3000")]
    [InlineData("xlsx-sms", null, SmsColumns, 1, "Transaction,m1")]
    [InlineData("xlsx-both", "Ventes", SalesColumns, 2, "Vente")]
    [InlineData("xlsx-both", "Transactions", SmsColumns, 1, "Transaction,m1")]
    public async Task Export_FormatAndColumns(string key, string? sheet, string header, int rows, string firstRow)
    {
        var (ui, jobs) = await ExportsAsync();
        var job = jobs[key];
        // The "Les deux" job holds both sheets, so its RecordCount is the day's three records (two
        // sales, one SMS), whichever sheet the row checks.
        Assert.Equal(("Completed", key == "xlsx-both" ? 3 : rows), (job.Status, job.RecordCount));
        var (response, body) = await DownloadAsync(ui, job);
        response.EnsureSuccessStatusCode();

        List<string> table;
        if (job.Format == "CSV")
            table = CsvLines(body).Select(l => l.Replace(';', ',')).ToList();
        else
        {
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType!.MediaType);
            using var stream = new MemoryStream(body);
            if (sheet is not null) Assert.Equal(["Ventes", "Transactions"], stream.GetSheetNames());
            // Without a header row, MiniExcel returns each row as a dictionary keyed by column
            // letter, so the header comes back as the first row and is joined like the data. The
            // invariant culture keeps 3000 as "3000".
            table = stream.Query(sheetName: sheet).Cast<IDictionary<string, object?>>()
                .Select(r => string.Join(",", r.Values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)))).ToList();
        }
        Assert.Equal(header, table[0]);
        Assert.Equal(rows, table.Count - 1);
        Assert.StartsWith(firstRow, table[1]);
    }

    private const string SalesColumns = "Type,Date,Opérateur,Article,Opération,Montant,Frais,Bonus estimé,Bonus réel,Téléphone,Nom,TypeProduit,Statut,Référence,LocalId";
    private const string SmsColumns = "Type,LocalId,Date,Expéditeur,Montant,SmsHash";

    /// <summary>
    /// Drops a leading byte-order mark, splits on line feeds and trims trailing carriage returns,
    /// so CRLF and LF output read alike; empty lines are removed.
    /// </summary>
    private static string[] CsvLines(byte[] body)
        => Encoding.UTF8.GetString(body).TrimStart('\uFEFF').Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

    /// <summary>A job not yet built can't be downloaded; another account's job is not found.</summary>
    [Theory]
    [InlineData("Processing", DesktopHost.Phone, HttpStatusCode.BadRequest)]
    [InlineData("Completed", "0329999999", HttpStatusCode.NotFound)]
    public async Task Download_RefusesJobNotReadyOrOfAnotherAccount(string status, string owner, HttpStatusCode expected)
    {
        var ui = await host.SignedInAsync();
        var id = Guid.NewGuid().ToString();
        // Written straight into the database with the given status and owner, so no builder is
        // involved. A Processing job of the signed-in account gives 400, and a Completed job of
        // another phone gives 404.
        await DesktopHost.DbAsync(db => Task.FromResult(db.ExportJobs.Add(new ExportJob
            { JobId = id, AccountPhone = owner, Status = status, Format = "CSV", FileName = "ventes_x.csv" })));
        Assert.Equal(expected, (await ui.GetAsync($"api/exports/{id}/download")).StatusCode);
    }
}
