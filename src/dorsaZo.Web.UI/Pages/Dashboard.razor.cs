/*
 * Renders the dashboard page entirely in code through RenderTreeBuilder, with no Razor markup.
 * OnInitializedAsync loads the day's statistics, the recent sales and the subscription status from
 * the web API into fields, and every render reads those fields. RenderContent builds the header
 * and the optional update and trial banners, then shows either a progress bar or the stat cards,
 * the sync alert and a grid of the six newest sales. A handler attached to the refresh service
 * after the first load repeats the same three requests for "all" or "sales" refreshes.
 * DisposeAsync detaches that handler, and its _disposed flag also stops a late attachment.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Globalization;
using System.Linq.Expressions;

namespace dorsaZo.Web.UI.Pages;

[Route("/dashboard")]
public class Dashboard : ComponentBase, IAsyncDisposable
{
    // --- Services ---

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAppUpdateService UpdateService { get; set; } = default!;
    [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private DataRefreshService Refresh { get; set; } = default!;
    [Inject] private SignalRService SignalR { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    // --- État ---

    private bool loading = true;
    private bool _showUpdateBanner = true; // masqué dès qu'on installe ou reporte la mise à jour
    /// <summary>
    /// Null until the first load succeeds, and every read coalesces to 0, so a failed load shows
    /// zero amounts and counts rather than throwing.
    /// </summary>
    private DashboardStatsDto? stats;
    private List<SaleInfoDto> recentSales = [];
    private List<SaleInfoDto> _recentTop = [];      // 6 ventes récentes pour le DataGrid
    /// <summary>
    /// Starts as an empty queryable so the grid always has non-null Items; if loading fails it
    /// stays empty. Each reload assigns a new instance built from _recentTop.
    /// </summary>
    private IQueryable<SaleInfoDto> _recentTopQuery = Enumerable.Empty<SaleInfoDto>().AsQueryable();
    private SubscriptionStatusDto? _license;        // pour le bandeau de rappel d'essai

    // --- Rendu ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page is one vertical stack whose content is the RenderContent delegate, so every
        // render rebuilds the whole tree from the current field values.
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "20px");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        // En-tête : titre + date du jour
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "dash-tt");
        // AddText uses sequence numbers seq to seq+5, so this call takes 6 to 11 and the next one
        // starts at 12.
        AddText(b, 6, TextSize.Size500, c => c.AddContent(0, "Tableau de bord"), weight: TextWeight.Semibold);
        AddText(b, 12, TextSize.Size200, c => c.AddContent(0, TodayLabel()), style: "color:var(--colorNeutralForeground2);");
        b.CloseElement();

        // Bandeau de mise à jour (desktop uniquement)
        if (PlatformInfo.IsDesktop && _showUpdateBanner && UpdateService.IsUpdateAvailable)
        {
            // Shown only on desktop, only after the update service reports an update, and only
            // while _showUpdateBanner is true. Nothing sets that flag back to true, so once hidden
            // the banner stays hidden for this component instance.
            AddBanner(b, 17,
                c => c.AddContent(0, "Mise à jour disponible"),
                c =>
                {
                    c.AddContent(0, "Nouvelle version ");
                    c.AddContent(1, UpdateService.LatestVersion);
                    c.AddContent(2, " (actuelle : ");
                    c.AddContent(3, UpdateService.InstalledVersion);
                    c.AddContent(4, ")");
                },
                c =>
                {
                    AddButton(c, 0, ButtonAppearance.Primary,
                        EventCallback.Factory.Create<MouseEventArgs>(this, InstallUpdateAsync),
                        "Mettre à jour", new Icons.Regular.Size20.ArrowDownload());
                    AddButton(c, 10, ButtonAppearance.Subtle,
                        EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate),
                        "Plus tard");
                });
        }

        // Rappel de fin d'essai
        if (ShowTrialReminder())
        {
            // Its "Plus tard" button goes through DismissTrialReminder, which also records the
            // dismissal on the server, whereas the update banner's "Plus tard" only hides it
            // locally.
            AddBanner(b, 63,
                c =>
                {
                    c.AddContent(0, "Il vous reste ");
                    c.AddContent(1, TrialRemaining());
                    c.AddContent(2, " ventes d'essai");
                },
                c => c.AddContent(0, "Choisissez une offre pour continuer sans interruption. Vos données sont conservées."),
                c =>
                {
                    AddButton(c, 0, ButtonAppearance.Primary,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/license")),
                        "Voir les offres");
                    AddButton(c, 10, ButtonAppearance.Subtle,
                        EventCallback.Factory.Create<MouseEventArgs>(this, DismissTrialReminder),
                        "Plus tard");
                });
        }

        // While loading, only the header and the banners render before the early return. The stat
        // cards, the alert and the grid appear on a later render once loading is false.
        if (loading)
        {
            b.OpenComponent<FluentProgressBar>(106);
            b.CloseComponent();
            return;
        }

        // Cartes de statistiques
        b.OpenElement(107, "div");
        b.AddAttribute(108, "class", "dash-stats");
        // The wider first card (flex 1.7 against 1) holds today's collected amount. Its comparison
        // line appears only when yesterday's amount is positive.
        AddStatCard(b, 109, "height:auto;flex:1.7;background:var(--efa-brand);border-color:var(--efa-brand);", col =>
        {
            AddText(col, 0, TextSize.Size200, c => c.AddContent(0, "Encaissé aujourd'hui"), color: Color.Lightweight);
            AddText(col, 10, TextSize.Size700, c =>
            {
                c.AddContent(0, (stats?.SalesTodayAmount ?? 0m).ToString("N0"));
                c.AddContent(1, " Ar");
            }, weight: TextWeight.Bold, color: Color.Lightweight);
            if (ShowDelta())
                AddText(col, 20, TextSize.Size200, c => c.AddContent(0, DeltaLine()), color: Color.Lightweight);
        });
        AddStatCard(b, 136, "height:auto;flex:1;", col =>
        {
            AddText(col, 0, TextSize.Size200, c => c.AddContent(0, "Ventes"), color: Color.Neutral);
            AddText(col, 10, TextSize.Size600, c => c.AddContent(0, stats?.SalesToday ?? 0), weight: TextWeight.Bold);
        });
        AddStatCard(b, 156, "height:auto;flex:1;", col =>
        {
            AddText(col, 0, TextSize.Size200, c => c.AddContent(0, "Bonus gagné"), color: Color.Neutral);
            AddText(col, 10, TextSize.Size600, c =>
            {
                c.AddContent(0, (stats?.BonusToday ?? 0m).ToString("N0"));
                c.AddContent(1, " Ar");
            }, weight: TextWeight.Bold);
        });
        b.CloseElement();

        // Alerte de synchronisation
        if ((stats?.SyncAlerts ?? 0) > 0)
        {
            // Rendered only when SyncAlerts is above zero, with a link to the devices page pushed
            // to the right by margin-left:auto.
            AddWarningBar(b, 176, row =>
            {
                AddText(row, 0, TextSize.Size200, c => c.AddContent(0, SyncAlertText()));
                AddLink(row, 10, "/devices", "Voir", "margin-left:auto;");
            });
        }

        // Ventes récentes
        b.OpenComponent<FluentStack>(194);
        b.AddComponentParameter(195, "Orientation", Orientation.Horizontal);
        b.AddComponentParameter(196, "HorizontalAlignment", HorizontalAlignment.SpaceBetween);
        b.AddComponentParameter(197, "VerticalAlignment", VerticalAlignment.Center);
        b.AddComponentParameter(198, "ChildContent", (RenderFragment)(row =>
        {
            AddText(row, 0, TextSize.Size300, c => c.AddContent(0, "Ventes récentes"),
                weight: TextWeight.Semibold, style: "color:var(--colorNeutralForeground2);");
            AddLink(row, 10, "/sales", "Tout voir");
        }));
        b.CloseComponent();

        b.OpenComponent<FluentDataGrid<SaleInfoDto>>(210);
        b.AddComponentParameter(211, "Items", _recentTopQuery);
        b.AddComponentParameter(212, "StripedRows", true);
        b.AddComponentParameter(213, "ShowHover", true);
        b.AddComponentParameter(214, "Style", "width:100%;");
        b.AddComponentParameter(215, "DisplayMode", DataGridDisplayMode.Table);
        b.AddComponentParameter(216, "ChildContent", (RenderFragment)RenderRecentColumns);
        b.CloseComponent();
    }

    private void RenderRecentColumns(RenderTreeBuilder b)
    {
        // Sale times are converted to the local clock and shown in 24-hour HH:mm form.
        AddTextColumn(b, 217, "Heure", s => s.CreatedAt.ToLocalTime().ToString("HH:mm"));

        // Unlike the other columns, the device name is bound through a property expression instead
        // of a cell template.
        b.OpenComponent<PropertyColumn<SaleInfoDto, string>>(225);
        b.AddComponentParameter(226, "Property", (Expression<Func<SaleInfoDto, string>>)(s => s.DeviceName));
        b.AddComponentParameter(227, "Title", "Téléphone");
        b.CloseComponent();

        // Falls back to the phone number when the customer name is null, empty or whitespace.
        AddTextColumn(b, 229, "Client",
            s => string.IsNullOrWhiteSpace(s.CustomerName) ? s.PhoneNumber : s.CustomerName);

        AddTextColumn(b, 237, "Opération", OperationText);

        // The amount is formatted with "N0" in the current culture, so it has no decimals, and it
        // is right-aligned inside a div.
        AddTemplateColumn(b, 245, "Montant", s => cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "style", "text-align:right;");
            AddText(cell, 2, TextSize.Size200, c =>
            {
                c.AddContent(0, s.Amount.ToString("N0"));
                c.AddContent(1, " Ar");
            });
            cell.CloseElement();
        });

        AddTemplateColumn(b, 256, "Statut", s => cell =>
        {
            cell.OpenComponent<FluentStack>(0);
            cell.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
            cell.AddComponentParameter(2, "VerticalAlignment", VerticalAlignment.Center);
            cell.AddComponentParameter(3, "HorizontalGap", "4px");
            cell.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(0, "span");
                row.AddAttribute(1, "class", "dot");
                // Only "Success" gets the first color; every other status, known or not, gets the
                // second.
                row.AddAttribute(2, "style", "background:" + StatusDot(s));
                row.CloseElement();
                AddText(row, 3, TextSize.Size200, c => c.AddContent(0, StatusLabel(s.Status)));
            }));
            cell.CloseComponent();
        });
    }

    // --- Briques de rendu ---

    private static void AddText(RenderTreeBuilder b, int seq, TextSize size, RenderFragment content,
        TextWeight? weight = null, Color? color = null, string? style = null)
    {
        // Each optional parameter has a fixed offset from seq, so a given parameter keeps the same
        // sequence number whether or not the others are present. Parameters left out fall back to
        // the component's defaults.
        b.OpenComponent<FluentText>(seq);
        b.AddComponentParameter(seq + 1, "Size", size);
        if (weight.HasValue) b.AddComponentParameter(seq + 2, "Weight", weight.Value);
        if (color.HasValue) b.AddComponentParameter(seq + 3, "Color", color.Value);
        if (style is not null) b.AddComponentParameter(seq + 4, "Style", style);
        b.AddComponentParameter(seq + 5, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Uses the same fixed-offset scheme as AddText, occupying seq to seq+5, which is why the two
    /// buttons in a banner start at 0 and 10.
    /// </summary>
    private static void AddButton(RenderTreeBuilder b, int seq, ButtonAppearance appearance,
        EventCallback<MouseEventArgs> onClick, string label, Icon? icon = null)
    {
        b.OpenComponent<FluentButton>(seq);
        b.AddComponentParameter(seq + 1, "Appearance", appearance);
        b.AddComponentParameter(seq + 2, "Size", ButtonSize.Small);
        b.AddComponentParameter(seq + 3, "OnClick", onClick);
        if (icon is not null) b.AddComponentParameter(seq + 4, "IconStart", icon);
        b.AddComponentParameter(seq + 5, "ChildContent", (RenderFragment)(c => c.AddContent(0, label)));
        b.CloseComponent();
    }

    private static void AddLink(RenderTreeBuilder b, int seq, string href, string label, string? style = null)
    {
        b.OpenComponent<FluentLink>(seq);
        b.AddComponentParameter(seq + 1, "Href", href);
        if (style is not null) b.AddComponentParameter(seq + 2, "Style", style);
        b.AddComponentParameter(seq + 3, "ChildContent", (RenderFragment)(c => c.AddContent(0, label)));
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps the caller's content in a horizontal stack with an 8px gap inside a warning message
    /// bar. It takes sequence numbers seq to seq+2.
    /// </summary>
    private static void AddWarningBar(RenderTreeBuilder b, int seq, RenderFragment row)
    {
        b.OpenComponent<FluentMessageBar>(seq);
        b.AddComponentParameter(seq + 1, "Intent", MessageBarIntent.Warning);
        b.AddComponentParameter(seq + 2, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<FluentStack>(0);
            inner.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
            inner.AddComponentParameter(2, "VerticalAlignment", VerticalAlignment.Center);
            inner.AddComponentParameter(3, "HorizontalGap", "8px");
            inner.AddComponentParameter(4, "ChildContent", row);
            inner.CloseComponent();
        }));
        b.CloseComponent();
    }

    private static void AddBanner(RenderTreeBuilder b, int seq, RenderFragment title, RenderFragment body, RenderFragment actions)
    {
        // Builds on AddWarningBar: the title (semibold) and body are stacked vertically on the
        // left, and the actions are pushed to the right edge by margin-left:auto.
        AddWarningBar(b, seq, row =>
        {
            row.OpenComponent<FluentStack>(0);
            row.AddComponentParameter(1, "Orientation", Orientation.Vertical);
            row.AddComponentParameter(2, "VerticalGap", "2px");
            row.AddComponentParameter(3, "ChildContent", (RenderFragment)(col =>
            {
                AddText(col, 0, TextSize.Size200, title, weight: TextWeight.Semibold);
                AddText(col, 10, TextSize.Size200, body);
            }));
            row.CloseComponent();

            row.OpenComponent<FluentStack>(4);
            row.AddComponentParameter(5, "Orientation", Orientation.Horizontal);
            row.AddComponentParameter(6, "HorizontalGap", "8px");
            row.AddComponentParameter(7, "Style", "margin-left:auto;");
            row.AddComponentParameter(8, "ChildContent", actions);
            row.CloseComponent();
        });
    }

    private static void AddStatCard(RenderTreeBuilder b, int seq, string style, RenderFragment content)
    {
        b.OpenComponent<FluentCard>(seq);
        b.AddComponentParameter(seq + 1, "Padding", "pa-3 ");
        b.AddComponentParameter(seq + 2, "Style", style);
        b.AddComponentParameter(seq + 3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(0);
            card.AddComponentParameter(1, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(2, "VerticalGap", "2px");
            card.AddComponentParameter(3, "ChildContent", content);
            card.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// The cell fragment is invoked once per row with that row's sale.
    /// </summary>
    private static void AddTemplateColumn(RenderTreeBuilder b, int seq, string title, RenderFragment<SaleInfoDto> cell)
    {
        b.OpenComponent<TemplateColumn<SaleInfoDto>>(seq);
        b.AddComponentParameter(seq + 1, "Title", title);
        b.AddComponentParameter(seq + 2, "ChildContent", cell);
        b.CloseComponent();
    }

    /// <summary>
    /// Adapts a plain string selector into a template column, so text columns share the same
    /// FluentText styling as the template cells.
    /// </summary>
    private static void AddTextColumn(RenderTreeBuilder b, int seq, string title, Func<SaleInfoDto, string?> text) =>
        AddTemplateColumn(b, seq, title, s => cell => AddText(cell, 0, TextSize.Size200, c => c.AddContent(0, text(s))));

    // --- Cycle de vie ---

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The three requests run one after another inside a single try. If one throws, the
            // fields set before it keep their new values and those after it keep their defaults.
            // For example, a failure on the recent sales leaves the stats filled, the grid empty
            // and _license null, so no trial banner appears.
            stats = await Api.GetDashboardStatsAsync();
            recentSales = await Api.GetRecentSalesAsync();
            // Copies at most the first six sales into a list; AsQueryable then adapts it to the
            // IQueryable type that the grid's Items parameter takes.
            _recentTop = [.. recentSales.Take(6)];
            _recentTopQuery = _recentTop.AsQueryable();
            _license = await Api.GetSubscriptionStatusAsync();
        }
        catch { /* cards stay empty */ }
        finally { loading = false; }

        // desktop : vérifier la mise à jour UNE FOIS (après le premier
        // rendu pour ne pas ralentir l'affichage du tableau de bord).
        if (PlatformInfo.IsDesktop)
        {
            // Runs on every initialization of this component on desktop. The explicit re-render is
            // requested only when an update was found, to make the banner appear.
            await UpdateService.CheckForUpdateAsync();
            if (UpdateService.IsUpdateAvailable) await InvokeAsync(StateHasChanged);
        }

        // The handler is attached only after the first load finishes, so refresh events raised
        // during that load are not seen; a page left during that load never attaches it.
        // Removing it in DisposeAsync is harmless if it was never added.
        if (!_disposed) Refresh.RefreshRequested += OnDataChanged;
    }

    /// <summary>
    /// Hides the banner and re-renders before the awaited download-and-install call starts, so the
    /// banner is already gone while that call runs.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        _showUpdateBanner = false;
        await InvokeAsync(StateHasChanged);
        await UpdateService.DownloadAndInstallAsync();
    }

    private void DismissUpdate() => _showUpdateBanner = false;

    /// <summary>
    /// Vrai pendant l'essai, tant que le rappel n'a pas été acquitté,
    /// lorsqu'il reste entre 1 et 60 ventes d'essai. L'acquittement passe
    /// par <see cref="DismissTrialReminder"/> et est enregistré côté serveur.
    /// </summary>
    private bool ShowTrialReminder() =>
        _license?.DesktopLicenseStatus is { } l
        && l.IsTrial
        && !l.TrialReminderShown
        && l.TrialSalesUsed is { } used
        && l.TrialSalesLimit is { } limit
        && limit > 0
        && (limit - used) is { } remaining
        && remaining <= 60
        && remaining > 0;

    private int TrialRemaining()
    {
        var l = _license?.DesktopLicenseStatus;
        // Returns 0 when either count is missing, and clamps to 0 when used exceeds the limit. For
        // example, a limit of 100 with 45 used gives 55.
        return l?.TrialSalesUsed is { } used && l.TrialSalesLimit is { } limit
            ? Math.Max(0, limit - used)
            : 0;
    }

    private async Task DismissTrialReminder()
    {
        // Optimiste local pour masquer immédiatement, puis confirmé serveur.
        if (_license?.DesktopLicenseStatus is { } l) l.TrialReminderShown = true;
        // A failed server call is ignored, so the reminder stays hidden locally. A later reload
        // replaces _license with whatever the server returns.
        try { await Api.DismissTrialReminderAsync(); }
        catch { }
        await InvokeAsync(StateHasChanged);
    }

    private async Task OnDataChanged(string[] scopes)
    {
        // A scopes array without "all" or "sales" returns before any request. Otherwise the same
        // three loads as at startup run with the same partial-update behaviour on failure.
        if (!scopes.Any(s => s == "all" || s == "sales")) return;
        try
        {
            stats = await Api.GetDashboardStatsAsync();
            recentSales = await Api.GetRecentSalesAsync();
            _recentTop = [.. recentSales.Take(6)];
            _recentTopQuery = _recentTop.AsQueryable();
            _license = await Api.GetSubscriptionStatusAsync();
        }
        catch { }
        // Runs even when a load failed, and goes through InvokeAsync because the refresh event is
        // not guaranteed to arrive on the renderer's context.
        await InvokeAsync(StateHasChanged);
    }

    // --- En-têtes (styles dorsaZo.html) ---

    private static string TodayLabel()
    {
        // Formats the local date with the fr-FR culture, which starts with a lower-case weekday
        // name, so the first character is upper-cased for display.
        var s = DateTime.Now.ToString("dddd d MMMM", CultureInfo.GetCultureInfo("fr-FR"));
        return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }

    private int? DeltaPct()
    {
        var today = stats?.SalesTodayAmount ?? 0m;
        var yesterday = stats?.SalesYesterdayAmount ?? 0m;
        // Returns null when yesterday is zero or negative, which hides the line. For example,
        // 150000 today against 120000 yesterday gives +25 and 90000 gives -25. Math.Round uses
        // banker's rounding, so 12.5 becomes 12.
        return yesterday <= 0 ? null : (int)Math.Round((double)(today - yesterday) / (double)yesterday * 100);
    }

    private bool ShowDelta() => DeltaPct().HasValue;

    private string DeltaLine()
    {
        var d = DeltaPct() ?? 0;
        // Zero counts as a rise and gets the up arrow; the sign goes into the arrow and the number
        // is shown as an absolute value.
        var arrow = d >= 0 ? "▲" : "▼";
        return $"{arrow} {Math.Abs(d)} % par rapport à hier";
    }

    private string SyncAlertText()
    {
        var n = stats?.SyncAlerts ?? 0;
        // Adds the plural "s" only above one: 1 gives "1 appareil" and 3 gives "3 appareils".
        return $"{n} appareil{(n > 1 ? "s" : "")} sans synchronisation depuis plus de 24 h";
    }

    // --- Tableau "Ventes récentes" ---

    private static string OperationText(SaleInfoDto s) =>
        $"{s.ServiceName} {s.OperatorName}".Trim();

    /// <summary>
    /// Trim removes the separating space when the service name or the operator name is empty.
    /// </summary>
    private static string StatusDot(SaleInfoDto s) =>
        s.Status == "Success" ? "#0B9467" : "#EF9F27";

    /// <summary>
    /// Unknown status values are shown as they are rather than translated.
    /// </summary>
    private static string StatusLabel(string s) => s switch
    {
        "Success" => "Confirmée",
        "Pending" => "En attente",
        "Failed" => "Échec",
        _ => s
    };

    // --- Nettoyage ---

    private bool _disposed;

    /// <summary>
    /// Completes synchronously. Setting _disposed first stops OnInitializedAsync from attaching the
    /// handler if the page is left while the first load is still running.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        Refresh.RefreshRequested -= OnDataChanged;
    }

}
