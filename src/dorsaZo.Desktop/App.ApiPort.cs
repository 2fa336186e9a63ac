namespace dorsaZo.Desktop;

/// <summary>
/// Built where the WPF shell (App.xaml) is not: the port of the API, which the host that calls
/// <see cref="ApiHost.StartAsync"/> keeps here, as App.OnStartup does on Windows.
/// </summary>
public static class App
{
    public static int ApiPort { get; set; }
}
