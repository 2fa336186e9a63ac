/*
 * Renders the device list page as a hand-built render tree. It loads the account's licence and
 * device quota, fetches devices, and shows a quota gauge, status filter chips, a search box and a
 * virtualized grid with per-row revoke and detail actions. Devices arrive through RefreshAsync,
 * which runs on first load, on a 30-second polling loop started after the first render, on refresh
 * events scoped to devices, and after pairing or revoking. Each refresh reapplies the filter
 * through ApplyFilter. MobileCloud accounts get an upgrade card with live prices instead of the
 * pairing button.
 */
using System.Linq.Expressions;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;

namespace dorsaZo.Web.UI.Pages;

/// <summary>
/// Implements IDisposable so the refresh-event subscription and the polling timer started by this
/// page end when the page is removed.
/// </summary>
[Route("/devices")]
public class Devices : ComponentBase, IDisposable
{
    /// <summary>Un appareil sans contact depuis moins de ce délai est considéré à jour.</summary>
    private const double OnlineThresholdMinutes = 20;

    [Inject] private DataRefreshService Refresh { get; set; } = default!;
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Stays true until the first RefreshAsync finishes, whether it succeeds or fails. The progress
    /// bar therefore shows only during the initial load, and later polls do not bring it back.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Full device list as last fetched, ordered by pairing date then name. A failed fetch leaves
    /// it unchanged, and the chip counts keep using it.
    /// </summary>
    private List<DeviceInfoDto> devices = new();
    /// <summary>
    /// _visible is the filtered subset used for the no-match check, and _visibleQuery wraps the
    /// same list as the grid's Items. ApplyFilter assigns both together.
    /// </summary>
    private List<DeviceInfoDto> _visible = new();
    private IQueryable<DeviceInfoDto> _visibleQuery = Enumerable.Empty<DeviceInfoDto>().AsQueryable();
    /// <summary>
    /// Chip key for the status filter: an empty string shows everything, and other keys are matched
    /// in VisibleDevices.
    /// </summary>
    private string filterStatus = "";
    private string filterSearch = "";
    /// <summary>
    /// MediaDrmId of the single row awaiting revoke confirmation, or null when none. Setting
    /// another id moves the Confirmer button to that row.
    /// </summary>
    private string? _confirmRevokeId;
    /// <summary>
    /// Empty means the last fetch succeeded. Any text hides the gauge and replaces the list with an
    /// error bar.
    /// </summary>
    private string _loadError = "";
    /// <summary>
    /// Active-device quota from the subscription. It is zero when unknown, which makes GaugePct
    /// return 0 instead of dividing by zero.
    /// </summary>
    private int _maxDevices;
    private bool IsMobileCloudAccount { get; set; }

    // Upgrade prompt for MobileCloud accounts.
    private bool _showUpgradeDialog;
    [Inject] private WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// Each call flips the card's visibility. Prices are fetched only when opening and none are
    /// held yet, so a null result is fetched again on the next opening.
    /// </summary>
    private async Task ToggleUpgradeDialog()
    {
        _showUpgradeDialog = !_showUpgradeDialog;
        if (_showUpgradeDialog && _pricing is null)
            _pricing = await Api.GetPublicPricingAsync();
    }

    /// <summary>
    /// Both offer buttons lead to the same activation page, whatever licence kind their card shows.
    /// </summary>
    private void GoToActivate() => Nav.NavigateTo("/activate?from=license");

    // Live prices for the upgrade prompt (fetched once, public endpoint).
    private PublicPricingDto? _pricing;

    /// <summary>
    /// Takes the first licence entry whose Kind matches. Returns null before pricing has loaded or
    /// when that kind is absent.
    /// </summary>
    private PublicLicensePriceDto? PriceFor(string kind) =>
        _pricing?.Licenses.FirstOrDefault(l => l.Kind == kind);

    /// <summary>
    /// Formats a whole number of Ariary with the culture's group separators and a French period.
    /// For Period "monthly" the text ends in "Ar / mois". Any period other than monthly or yearly
    /// reads as "une fois", and a missing price shows an ellipsis.
    /// </summary>
    private string PriceLine(string kind)
    {
        var p = PriceFor(kind);
        if (p is null) return "…";
        var period = p.Period switch { "monthly" => "mois", "yearly" => "an", _ => "une fois" };
        return $"{p.Amount:N0} Ar / {period}";
    }

    /// <summary>
    /// Filled from the pair query-string value. Only "1" opens the pairing dialog on first render.
    /// </summary>
    [SupplyParameterFromQuery(Name = "pair")]
    private string? Pair { get; set; }

    private bool _accountLoaded;
    /// <summary>
    /// Timer and token drive the background poll. Both are created in the first OnAfterRenderAsync
    /// and released in Dispose.
    /// </summary>
    private System.Threading.PeriodicTimer? _pollTimer;
    private CancellationTokenSource? _pollCts;

    /// <summary>
    /// Percentage of the quota used by active devices, rounded and capped at 100. For example, 3
    /// active of 4 gives 75, 5 active of 4 gives 125 capped to 100, and a quota of 0 gives 0.
    /// </summary>
    private int GaugePct() => _maxDevices > 0
        ? Math.Min(100, (int)Math.Round(devices.Count(d => d.Status == "Active") * 100.0 / _maxDevices))
        : 0;

    /// <summary>
    /// A device counts as online only when it is Active and the later of its last-seen and
    /// last-sync times is under 20 minutes old. Max over nullable DateTimes skips nulls and yields
    /// null when both are missing, which makes the device offline. Example: seen at 10:00 UTC,
    /// never synced, checked at 10:15 UTC gives 15 minutes, so online. Times are compared with
    /// UtcNow, so they must be UTC.
    /// </summary>
    private static bool IsOnline(DeviceInfoDto d)
    {
        if (d.Status != "Active") return false;
        var dt = new[] { d.LastSeenAt, d.LastSyncAt }.Max();
        return dt is not null && (DateTime.UtcNow - dt.Value).TotalMinutes < OnlineThresholdMinutes;
    }

    /// <summary>
    /// Counts come from the full list, not the filtered one, so they do not change with the search
    /// text. Online and offline split the Active devices, and the keys match cases in
    /// VisibleDevices.
    /// </summary>
    private List<(string key, string display)> Chips()
    {
        var online = devices.Count(d => d.Status == "Active" && IsOnline(d));
        var offline = devices.Count(d => d.Status == "Active" && !IsOnline(d));
        var revoked = devices.Count(d => d.Status == "Revoked");
        return
        [
            ("", $"Tous · {devices.Count}"),
            ("online", $"À jour · {online}"),
            ("offline", $"Hors de portée · {offline}"),
            ("revoked", $"Révoqués · {revoked}")
        ];
    }

    /// <summary>
    /// Applies the status filter, then a case-insensitive substring search on device or agent name,
    /// treating null names as empty. A blank search keeps every device, and the order of the full
    /// list is preserved.
    /// </summary>
    private List<DeviceInfoDto> VisibleDevices => devices.Where(d =>
        filterStatus switch
        {
            "online" => d.Status == "Active" && IsOnline(d),
            "offline" => d.Status == "Active" && !IsOnline(d),
            "active" => d.Status == "Active",
            "revoked" => d.Status == "Revoked",
            _ => true,
        }).Where(d =>
        string.IsNullOrWhiteSpace(filterSearch)
        || (d.DeviceName ?? "").Contains(filterSearch, StringComparison.OrdinalIgnoreCase)
        || (d.AgentName ?? "").Contains(filterSearch, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Every filter change must go through ApplyFilter, or the grid keeps showing the old subset.
    /// </summary>
    private void SelectFilter(string key)
    {
        filterStatus = key;
        ApplyFilter();
    }

    /// <summary>
    /// Recomputes the client-side visible subset and the queryable the grid
    /// binds to. Keep _visible and _visibleQuery in sync — never recompute one
    /// without updating the other, or the grid would show a stale list.
    /// </summary>
    private void ApplyFilter()
    {
        _visible = VisibleDevices;
        _visibleQuery = _visible.AsQueryable();
    }

    /// <summary>
    /// Red for revoked, green for online, and amber for any other case, including Active devices
    /// with stale contact.
    /// </summary>
    private static string StatusDot(DeviceInfoDto d) =>
        d.Status == "Revoked" ? "#E24B4A" : IsOnline(d) ? "#0B9467" : "#EF9F27";

    /// <summary>
    /// Uses the same three-way split as StatusDot, so the dot colour and the label always agree.
    /// </summary>
    private string StatusText(DeviceInfoDto d) =>
        d.Status == "Revoked" ? "Révoqué" : IsOnline(d) ? "À jour" : "Hors de portée";

    /// <summary>
    /// Subscribes before the first await so refresh events raised while the account loads also
    /// trigger a reload. Licence errors are swallowed: the account then counts as not MobileCloud
    /// with quota 0, and _accountLoaded is still set so the pairing button appears. The device
    /// fetch runs only after this step.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Refresh.RefreshRequested += OnDataChanged;
        try
        {
            var status = await Api.GetSubscriptionStatusAsync();
            var lic = status?.AccountLicense;
            IsMobileCloudAccount = lic is not null
                && LicenseProducts.BaseKind(lic.LicenseKind ?? "") == "MobileCloud";
            // A missing status or a non-positive quota becomes 0.
            _maxDevices = status?.MaxDevices is > 0 ? status.MaxDevices : 0;
        }
        catch { }
        _accountLoaded = true;
        await RefreshAsync();
    }

    /// <summary>
    /// The pairing dialog call is awaited before the timer is created, so polling begins only once
    /// that call returns.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && Pair == "1")
        {
            await OpenPairDialogAsync();
        }

        if (firstRender)
        {
            _pollCts = new CancellationTokenSource();
            _pollTimer = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(30));
            // Started without awaiting so rendering is not blocked. The loop ends through the
            // token that Dispose cancels.
            _ = PollLoopAsync(_pollCts.Token);
        }
    }

    /// <summary>
    /// Refreshes once per 30-second tick. The loop stops when WaitForNextTickAsync returns false
    /// after the timer is disposed, or when it throws on cancellation, which is caught here.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (_pollTimer is not null && await _pollTimer.WaitForNextTickAsync(ct))
                await RefreshAsync();
        }
        catch (OperationCanceledException) { /* component disposed */ }
    }

    /// <summary>
    /// Ignores refresh broadcasts unless a scope is "all" or "devices". An empty scope array
    /// triggers nothing.
    /// </summary>
    private async Task OnDataChanged(string[] scopes)
    {
        if (!scopes.Any(s => s == "all" || s == "devices"))
            return;
        await RefreshAsync();
    }

    /// <summary>
    /// Unsubscribes first so the shared service stops calling into this page. It then cancels the
    /// token to end the poll loop before disposing the token source and the timer.
    /// </summary>
    public void Dispose()
    {
        Refresh.RefreshRequested -= OnDataChanged;
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollTimer?.Dispose();
    }

    /// <summary>
    /// Fetches devices and sorts them by pairing date, then name. On any failure the previous list
    /// stays and an error message is set. The filter is reapplied and loading is cleared either
    /// way. StateHasChanged goes through InvokeAsync because this method also runs from the timer
    /// loop and from service events, not only from UI handlers.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var list = await Api.GetDevicesAsync();
            devices = list.OrderBy(d => d.PairedAt).ThenBy(d => d.DeviceName).ToList();
            _loadError = "";
        }
        catch
        {
            _loadError = "Impossible de charger les appareils. Vérifiez la connexion puis réessayez.";
        }
        ApplyFilter();
        loading = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// After the dialog closes, a page opened with pair=1 navigates to the plain address so the
    /// query flag leaves the URL. The list reloads only when the dialog returns a result that was
    /// not cancelled.
    /// </summary>
    private async Task OpenPairDialogAsync()
    {
        var result = await Dialog.ShowDialogAsync<PairDeviceDialog>(options => options.Size = DialogSize.Small);

        if (Pair == "1")
        {
            Nav.NavigateTo("/devices");
        }

        if (result is not null && !result.Cancelled)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Clears the pending confirmation first, so the Confirmer button disappears whatever the
    /// outcome. A failed revoke is not reported here; the reload shows the device's actual status.
    /// </summary>
    private async Task RevokeAsync(string mediaDrmId)
    {
        _confirmRevokeId = null;
        try
        {
            await Api.RevokeDeviceAsync(mediaDrmId);
        }
        catch { /* surfaced via refresh */ }
        await RefreshAsync();
    }

    /// <summary>
    /// Turns a UTC timestamp into a French relative age, truncating each unit. For example, 45
    /// seconds gives "à l'instant", 90 minutes gives "il y a 1h", 50 hours gives "il y a 2j", and
    /// null gives "Jamais".
    /// </summary>
    private string RelTime(DateTime? dt)
    {
        if (dt is null) return "Jamais";
        var diff = DateTime.UtcNow - dt.Value;
        if (diff.TotalMinutes < 1) return "à l'instant";
        if (diff.TotalMinutes < 60) return $"il y a {(int)diff.TotalMinutes} min";
        if (diff.TotalHours < 24) return $"il y a {(int)diff.TotalHours}h";
        return $"il y a {(int)diff.TotalDays}j";
    }

    /// <summary>
    /// Wraps plain text as a RenderFragment for ChildContent parameters.
    /// </summary>
    private static RenderFragment Text(string text) => b => b.AddContent(0, text);

    /// <summary>
    /// Components are built by hand with RenderTreeBuilder. Sequence numbers are fixed constants
    /// per fragment so Blazor can diff renders, and each nested fragment starts its own numbering
    /// at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "16px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the header, the optional upgrade card, the quota gauge and the filter bar, then one
    /// content state in priority order: progress bar while loading, error bar, empty-account text,
    /// no-match text, otherwise the grid.
    /// </summary>
    private void BuildPage(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "HorizontalGap", "8px");
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildHeader);
        builder.CloseComponent();

        if (_showUpgradeDialog)
            BuildUpgradeCard(builder);

        // The gauge shows only for accounts that are not MobileCloud, once the account is known,
        // and while the last fetch succeeded.
        if (!IsMobileCloudAccount && _accountLoaded && string.IsNullOrEmpty(_loadError))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "gauge");
            builder.OpenComponent<FluentText>(12);
            builder.AddComponentParameter(13, "Size", TextSize.Size200);
            builder.AddComponentParameter(14, "Weight", TextWeight.Semibold);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(0, devices.Count(d => d.Status == "Active"));
                b.AddContent(1, " / ");
                b.AddContent(2, _maxDevices);
                b.AddContent(3, " téléphones");
            }));
            builder.CloseComponent();
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "bar");
            builder.OpenElement(18, "i");
            // The inner element's width is the GaugePct value, for example width:75%;.
            builder.AddAttribute(19, "style", "width:" + GaugePct() + "%;");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<FluentStack>(20);
        builder.AddComponentParameter(21, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(22, "HorizontalGap", "8px");
        builder.AddComponentParameter(23, "Wrap", true);
        builder.AddComponentParameter(24, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)BuildFilters);
        builder.CloseComponent();

        if (loading)
        {
            builder.OpenComponent<FluentProgressBar>(30);
            builder.CloseComponent();
        }
        else if (!string.IsNullOrEmpty(_loadError))
        {
            builder.OpenComponent<FluentMessageBar>(31);
            builder.AddComponentParameter(32, "Intent", MessageBarIntent.Error);
            builder.AddAttribute(33, "ChildContent", Text(_loadError));
            builder.CloseComponent();
        }
        else if (devices.Count == 0)
        {
            builder.OpenComponent<FluentText>(34);
            builder.AddAttribute(35, "ChildContent", Text("Aucun appareil. Cliquez sur « Lier un téléphone » pour en lier un."));
            builder.CloseComponent();
        }
        else if (_visible.Count == 0)
        {
            builder.OpenComponent<FluentText>(36);
            builder.AddAttribute(37, "ChildContent", Text("Aucun appareil trouvé."));
            builder.CloseComponent();
        }
        else
        {
            BuildGrid(builder);
        }
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentText>(0);
        builder.AddComponentParameter(1, "Size", TextSize.Size400);
        builder.AddComponentParameter(2, "Weight", TextWeight.Semibold);
        builder.AddAttribute(3, "ChildContent", Text("Appareils"));
        builder.CloseComponent();
        // The empty flex span pushes the button to the right edge.
        builder.AddMarkupContent(4, "<span style=\"flex:1;\"></span>");

        // MobileCloud accounts get a button that toggles the upgrade card instead of pairing.
        // Other accounts see the pairing button only after the account load, so it does not appear
        // before the licence kind is known.
        if (IsMobileCloudAccount)
        {
            builder.OpenComponent<FluentButton>(5);
            builder.AddComponentParameter(6, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleUpgradeDialog));
            builder.AddAttribute(8, "ChildContent", Text("+ Ajouter"));
            builder.CloseComponent();
        }
        else if (_accountLoaded)
        {
            builder.OpenComponent<FluentButton>(9);
            builder.AddComponentParameter(10, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPairDialogAsync));
            builder.AddComponentParameter(12, "IconStart", new Size20.QrCode());
            builder.AddAttribute(13, "ChildContent", Text("Lier un téléphone"));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The card explains that the current licence covers one device and offers two Desktop
    /// licences, each priced from the pricing fetched when the card opened.
    /// </summary>
    private void BuildUpgradeCard(RenderTreeBuilder builder)
    {
        var mobileName = LicenseProducts.DisplayName("MobileCloud");

        builder.OpenComponent<FluentCard>(0);
        builder.AddComponentParameter(1, "Padding", "pa-3 ");
        builder.AddComponentParameter(2, "Style", "background-color:#f4fbf4;");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(0);
            card.AddComponentParameter(1, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(2, "VerticalGap", "12px");
            card.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<FluentText>(0);
                stack.AddComponentParameter(1, "Weight", TextWeight.Semibold);
                stack.AddComponentParameter(2, "Size", TextSize.Size300);
                stack.AddAttribute(3, "ChildContent", Text("Licence " + mobileName + " — 1 appareil"));
                stack.CloseComponent();

                stack.OpenComponent<FluentText>(4);
                stack.AddComponentParameter(5, "Size", TextSize.Size200);
                stack.AddComponentParameter(6, "Style", "color:#666;");
                stack.AddAttribute(7, "ChildContent", Text("Votre licence " + mobileName
                    + " couvre un seul appareil. Pour relier plus d'appareils (mobiles et Desktop), passez à une licence Desktop."));
                stack.CloseComponent();

                stack.OpenElement(8, "div");
                stack.AddAttribute(9, "style", "display:grid;gap:12px;grid-auto-flow: column;");
                BuildOfferCard(stack, "DesktopLocal",
                    "Poste Desktop complet : export, rapports, rôles, jusqu'à 30 appareils liés.");
                BuildOfferCard(stack, "DesktopCloud",
                    "Poste Desktop complet avec sauvegarde cloud et restauration.");
                stack.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one offer card: display name, price from PriceLine, description, and a button to the
    /// activation page.
    /// </summary>
    private void BuildOfferCard(RenderTreeBuilder builder, string kind, string description)
    {
        builder.OpenComponent<FluentCard>(0);
        builder.AddComponentParameter(1, "Padding", "pa-3 ");
        builder.AddComponentParameter(2, "Style", "flex:1;min-width:240px;");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(0);
            card.AddComponentParameter(1, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(2, "VerticalGap", "8px");
            card.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<FluentText>(0);
                stack.AddComponentParameter(1, "Weight", TextWeight.Semibold);
                stack.AddComponentParameter(2, "Size", TextSize.Size300);
                stack.AddAttribute(3, "ChildContent", Text(LicenseProducts.DisplayName(kind)));
                stack.CloseComponent();

                stack.OpenComponent<FluentText>(4);
                stack.AddComponentParameter(5, "Size", TextSize.Size500);
                stack.AddComponentParameter(6, "Weight", TextWeight.Bold);
                stack.AddAttribute(7, "ChildContent", Text(PriceLine(kind)));
                stack.CloseComponent();

                stack.OpenComponent<FluentText>(8);
                stack.AddComponentParameter(9, "Size", TextSize.Size200);
                stack.AddComponentParameter(10, "Style", "color:#666;");
                stack.AddAttribute(11, "ChildContent", Text(description));
                stack.CloseComponent();

                stack.OpenComponent<FluentButton>(12);
                stack.AddComponentParameter(13, "Appearance", ButtonAppearance.Primary);
                stack.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToActivate));
                stack.AddAttribute(15, "ChildContent", Text("Voir l'offre"));
                stack.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one button per chip, highlighted when its key equals the current filter. Each click
    /// handler captures its own chip because a foreach variable is scoped to its iteration. The
    /// search input is Immediate, so ValueChanged runs as the user types and the list is refiltered
    /// on each change.
    /// </summary>
    private void BuildFilters(RenderTreeBuilder builder)
    {
        foreach (var chip in Chips())
        {
            builder.OpenComponent<FluentButton>(0);
            builder.AddComponentParameter(1, "Appearance",
                filterStatus == chip.key ? ButtonAppearance.Primary : ButtonAppearance.Default);
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFilter(chip.key)));
            builder.AddAttribute(3, "ChildContent", Text(chip.display));
            builder.CloseComponent();
        }

        builder.OpenComponent<FluentTextInput>(4);
        builder.AddComponentParameter(5, "Immediate", true);
        builder.AddComponentParameter(6, "Placeholder", "Rechercher");
        builder.AddComponentParameter(7, "Style", "margin-left:auto;max-width:180px;");
        builder.AddComponentParameter(8, "Value", filterSearch);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) =>
        {
            filterSearch = value;
            ApplyFilter();
        }));
        // ValueExpression is supplied alongside Value and ValueChanged, as bind syntax would do,
        // so the input knows which field it is bound to.
        builder.AddComponentParameter(10, "ValueExpression", (Expression<Func<string>>)(() => filterSearch));
        builder.CloseComponent();
    }

    /// <summary>
    /// The grid reads _visibleQuery, which ApplyFilter replaces with a new instance on each change.
    /// Rows are virtualized with a fixed 48-pixel item size, so row templates should keep that
    /// height. Only the name column is sortable.
    /// </summary>
    private void BuildGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentDataGrid<DeviceInfoDto>>(0);
        builder.AddComponentParameter(1, "Items", _visibleQuery);
        builder.AddComponentParameter(2, "ResizableColumns", true);
        builder.AddComponentParameter(3, "ShowHover", true);
        builder.AddComponentParameter(4, "GenerateHeader", DataGridGeneratedHeaderType.Sticky);
        builder.AddComponentParameter(5, "Style", "border:1px solid var(--colorNeutralStroke1);border-radius:2px;");
        builder.AddComponentParameter(6, "Virtualize", true);
        builder.AddComponentParameter(7, "ItemSize", 48f);
        builder.AddComponentParameter(8, "DisplayMode", DataGridDisplayMode.Table);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(columns =>
        {
            columns.OpenComponent<PropertyColumn<DeviceInfoDto, string>>(0);
            columns.AddComponentParameter(1, "Property", (Expression<Func<DeviceInfoDto, string>>)(d => d.DeviceName));
            columns.AddComponentParameter(2, "Title", "Téléphone");
            columns.AddComponentParameter(3, "Sortable", true);
            columns.CloseComponent();

            AddTemplateColumn(columns, 10, "Statut", context => b =>
            {
                b.OpenElement(0, "span");
                b.AddAttribute(1, "class", "dot");
                b.AddAttribute(2, "style", "background:" + StatusDot(context) + ";margin-right:5px;");
                b.CloseElement();
                b.OpenComponent<FluentText>(3);
                b.AddAttribute(4, "ChildContent", Text(StatusText(context)));
                b.CloseComponent();
            });

            // Shows the last sync time, falling back to last-seen when no sync is recorded. The
            // status column instead uses the later of the two.
            AddTemplateColumn(columns, 20, "Dernière synchro", context => b =>
            {
                b.OpenComponent<FluentText>(0);
                b.AddAttribute(1, "ChildContent", Text(RelTime(context.LastSyncAt ?? context.LastSeenAt)));
                b.CloseComponent();
            });

            AddTemplateColumn(columns, 30, "Ventes du jour", context => b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "style", "text-align:right;");
                b.OpenComponent<FluentText>(2);
                b.AddAttribute(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, context.SalesToday)));
                b.CloseComponent();
                b.CloseElement();
            });

            // The untitled last column holds the per-row actions.
            AddTemplateColumn(columns, 40, "", context => b =>
            {
                b.OpenComponent<FluentStack>(0);
                b.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
                b.AddComponentParameter(2, "HorizontalGap", "8px");
                b.AddAttribute(3, "ChildContent", (RenderFragment)(actions => BuildActions(actions, context)));
                b.CloseComponent();
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence, sequence+1 and sequence+2, which is why callers space their columns 10 apart.
    /// </summary>
    private static void AddTemplateColumn(RenderTreeBuilder builder, int sequence, string title, RenderFragment<DeviceInfoDto> content)
    {
        builder.OpenComponent<TemplateColumn<DeviceInfoDto>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Revoke takes two clicks on Active rows: Délier records this row's id, the re-render shows
    /// Confirmer in its place, and only that button calls RevokeAsync. Revoked rows get only the
    /// Voir button, which opens the device's detail page by MediaDrmId.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder, DeviceInfoDto context)
    {
        if (context.Status == "Active")
        {
            if (_confirmRevokeId == context.MediaDrmId)
            {
                builder.OpenComponent<FluentButton>(0);
                builder.AddComponentParameter(1, "Size", ButtonSize.Small);
                builder.AddComponentParameter(2, "Appearance", ButtonAppearance.Primary);
                builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeAsync(context.MediaDrmId)));
                builder.AddAttribute(4, "ChildContent", Text("Confirmer"));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<FluentButton>(5);
                builder.AddComponentParameter(6, "Size", ButtonSize.Small);
                builder.AddComponentParameter(7, "Appearance", ButtonAppearance.Outline);
                builder.AddComponentParameter(8, "Style", "color:#B3382F;");
                builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
                {
                    _confirmRevokeId = context.MediaDrmId;
                }));
                builder.AddAttribute(10, "ChildContent", Text("Délier"));
                builder.CloseComponent();
            }
        }

        builder.OpenComponent<FluentButton>(11);
        builder.AddComponentParameter(12, "Size", ButtonSize.Small);
        builder.AddComponentParameter(13, "Appearance", ButtonAppearance.Default);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/devices/" + context.MediaDrmId)));
        builder.AddAttribute(15, "ChildContent", Text("Voir"));
        builder.CloseComponent();
    }
}
