/*
 * Checks what starting the desktop host leaves behind: a database file under the XDG data
 * directory, no pending migrations, a single cloud configuration row whose device id is the one
 * LicenseCache holds, and that same id served by api/info.
 */
using System.Net.Http.Json;
using System.Text.Json;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace dorsaZo.Tests.Host;

[Collection("desktop")]
public class StartTests(DesktopHost host)
{
    [Fact]
    public async Task Start_CreatesSchemaAndDeviceId_AndAnswersInfo()
    {
        var dbPath = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "dorsaZo", "dorsazo.db3");
        Assert.True(File.Exists(dbPath));

        using (var scope = dorsaZo.Desktop.ApiHost.Instance!.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<DesktopDbContext>();
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            // SingleAsync also fails if start created more than one configuration row, so this
            // checks both that the row is unique and that its id is shared.
            Assert.Equal(LicenseCache.DeviceId, (await db.CloudConfigs.SingleAsync()).DeviceId);
        }
        Assert.Equal(16, LicenseCache.DeviceId!.Length);

        var info = await host.Http.GetFromJsonAsync<JsonElement>("api/info");
        Assert.Equal(LicenseCache.DeviceId, info.GetProperty("deviceId").GetString());
    }
}
