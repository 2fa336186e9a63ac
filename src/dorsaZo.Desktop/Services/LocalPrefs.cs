using dorsaZo.Desktop.Data;

namespace dorsaZo.Desktop.Services;

/// <summary>Station preferences that the WPF shell reads.</summary>
public static class LocalPrefs
{
    /// <summary>
    /// The MinimizeToTray preference that <c>PUT api/subscription/shop-prefs</c> stores; true when
    /// none is stored.
    /// </summary>
    public static bool MinimizeToTray()
    {
        if (ApiHost.Instance is null) return true;
        using var scope = ApiHost.Instance.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DesktopDbContext>();
        return db.CloudConfigs.Where(c => c.Id == 1).Select(c => (bool?)c.MinimizeToTray).FirstOrDefault() ?? true;
    }
}
