/*
 * Drives the export page with bUnit: a sale is seeded, the column editor is edited, and a CSV
 * export is requested. The page's local storage and file download are JS interop calls, so the
 * test reads the stored columns and the downloaded bytes from the recorded calls. The export job
 * is built by a background service. The test polls the database for it, for up to 45 seconds,
 * until the job is Completed and its row is listed.
 */
using System.Text.Json;
using Bunit;
using dorsaZo.Core.Entities;
using dorsaZo.Tests.Host;
using Microsoft.EntityFrameworkCore;
using App = dorsaZo.Web.UI.App;

namespace dorsaZo.Tests.Pages;

/// <summary>The export page: request, background build, list, download; and its column editor.</summary>
public class ExportPageTests(DesktopHost host) : PageContext(host)
{
    /// <summary>
    /// Returns the account's newest export job requested at or after since, or null if there is
    /// none. AsNoTracking makes every poll read the current row.
    /// </summary>
    private async Task<ExportJob> NewestJobAsync(DateTime since)
    {
        ExportJob? job = null;
        await DesktopHost.DbAsync(async db => job = await db.ExportJobs.AsNoTracking()
            .Where(j => j.AccountPhone == DesktopHost.Phone && j.RequestedAt >= since)
            .OrderByDescending(j => j.RequestedAt).FirstOrDefaultAsync());
        return job!;
    }

    [Fact]
    public async Task Export_WithTheEditedColumns_IsBuiltListedAndDownloaded()
    {
        await SeedPhoneAsync("Tel export", new SaleRecord { CustomerName = "Export", Amount = 1000, Reference = "REF-EXP", Status = "Success" });
        await SignInAsync();
        Entitle();
        var app = Open("/export");
        // Taken before the export is requested, so jobs left by earlier tests are ignored.
        var since = DateTime.UtcNow;
        // Loaded: the stored column choice is read before the count of this month's sales.
        app.WaitForAssertion(() => Assert.Matches(@"Exporter \d+ ventes", Text(app)));

        // Column editor: add "Référence", drop "Nom"; the choice is kept for the next visit.
        Click(app, "Personnaliser les colonnes");
        Check(app, "Référence", true);
        Check(app, "Nom", false);
        Click(app, "Appliquer");
        // The expected order is the previous column set without "Nom", with "Référence" added at
        // the end.
        string[] columns = ["Date", "Opérateur", "Article", "Montant", "Téléphone", "Référence"];
        app.WaitForAssertion(() => Assert.Equal(JsonSerializer.Serialize(columns),
            JSInterop.Invocations["storageSet"].Single().Arguments[1]));

        Click(app, ".csv");
        Click(app, "Exporter");

        // The background service builds it (a pass every 30 s) and tells the page over the hub.
        ExportJob job = null!;
        await app.WaitForAssertionAsync(async () =>
        {
            job = await NewestJobAsync(since);
            // The null-conditionals make a missing job fail the assertion, and the assertion is
            // retried, instead of throwing.
            Assert.Equal(("CSV", "Completed"), (job?.Format, job?.Status));
            Assert.Contains("Télécharger", app.FindAll(".exp-row").Single(r => r.TextContent.Contains(job!.FileName)).TextContent);
        }, TimeSpan.FromSeconds(45));
        // The test clicks the element in the job's row that has a Blazor onclick handler. The
        // colon in the attribute name is escaped for the CSS selector.
        Act(app, () => app.FindAll(".exp-row").Single(r => r.TextContent.Contains(job.FileName)).QuerySelector("[blazor\\:onclick]")!,
            link => link.Click());

        app.WaitForAssertion(() => Assert.Single(JSInterop.Invocations["downloadFile"]));
        var download = JSInterop.Invocations["downloadFile"].Single().Arguments;
        Assert.Equal(job.FileName, download[1]);
        // The downloaded bytes are decoded as UTF-8, the leading BOM is trimmed and the text is
        // split on CRLF. The header must join the chosen columns with ";", and "Référence" comes
        // last, so the seeded sale's line ends in ";REF-EXP".
        var lines = System.Text.Encoding.UTF8.GetString((byte[])download[0]!).TrimStart('\uFEFF').Split("\r\n");
        Assert.Equal(string.Join(";", columns), lines[0]);
        Assert.Contains(lines, l => l.EndsWith(";REF-EXP"));
    }

    /// <summary>
    /// Finds the column item whose trimmed text equals the label exactly and sets its
    /// fluent-checkbox.
    /// </summary>
    private static void Check(IRenderedComponent<App> app, string column, bool on) =>
        Act(app, () => app.FindAll(".sortable-item").Single(i => i.TextContent.Trim() == column).QuerySelector("fluent-checkbox")!,
            box => box.Change(on));
}
