/*
 * Renders the sales list page: a header with an export button, a filter bar, a paginator and a
 * data grid whose rows are fetched page by page from the web API through ProvideSalesAsync. All
 * filters live in one SalesFilterState instance, and its Changed event runs OnFiltersChanged,
 * which goes through ApplyAsync to reset to the first page and reload the grid, with search edits
 * debounced. A DataRefreshService broadcast whose scopes include "all" or "sales" triggers a
 * similar reload. Clicking a row loads the sale detail into a shared holder shown in a side
 * drawer, and an open drawer is updated rather than a second one opened. DisposeAsync unhooks both
 * handlers and cancels any pending debounced search.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using dorsaZo.Web.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace dorsaZo.Web.UI.Pages;

[Route("/sales")]
public class Sales : ComponentBase, IAsyncDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IDialogService Dialog { get; set; } = null!;
    [Inject] private DataRefreshService Refresh { get; set; } = null!;
    [Inject] private SignalRService SignalR { get; set; } = null!;
    [Inject] private WebApiClient Api { get; set; } = null!;

    /// <summary>
    /// Shared by the paginator and the grid, so both show the same page; 25 rows per page matches
    /// the fallback count ProvideSalesAsync sends when the grid gives none.
    /// </summary>
    private PaginationState _pagination = new()
    {
        ItemsPerPage = 25
    };
    /// <summary>
    /// Filled by the component reference capture at the end of BuildRenderTree, so it is null until
    /// the grid first renders; every use checks for null first.
    /// </summary>
    private FluentDataGrid<SaleInfoDto> _salesGrid = null!;
    /// <summary>
    /// One holder object is handed to the detail drawer, so OnRowClick can change the shown sale by
    /// setting Detail instead of opening another drawer.
    /// </summary>
    private readonly SaleDetailViewHolder _detailHolder = new();
    /// <summary>
    /// Single filter state for the page: the bar writes to it, the filters drawer receives it, and
    /// ProvideSalesAsync reads it on every fetch.
    /// </summary>
    private readonly SalesFilterState Filters = new();
    private List<DeviceInfoDto> devices = new();
    /// <summary>
    /// Starts with an empty string that stands for no filter; the device select shows it as the
    /// all-phones label and ProvideSalesAsync turns it into a null device id.
    /// </summary>
    private List<string> deviceNames = new();
    /// <summary>
    /// Keeps a leading empty entry like deviceNames, but OpenFiltersAsync strips it before passing
    /// the list to the drawer.
    /// </summary>
    private List<string> operatorNames = new();
    /// <summary>
    /// True while a detail drawer is shown; OnRowClick uses it to choose between opening a drawer
    /// and updating the one already shown.
    /// </summary>
    private bool _drawerOpen;
    /// <summary>
    /// Blocks a second filters drawer and makes row clicks close the filters drawer instead of
    /// opening a sale.
    /// </summary>
    private bool _filtersOpen;
    /// <summary>
    /// Set at the start of DisposeAsync so OnFiltersChanged ignores any change raised after
    /// teardown begins.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Token for the pending debounced reload; every ApplyAsync call cancels and replaces it, so
    /// only the latest change outlives the delay.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Custom is listed only when the state already holds a custom period, so the select can
    /// display that value; otherwise it cannot be picked from this list.
    /// </summary>
    private List<SalesPeriod> PeriodOptions =>
        Filters.HasCustomPeriod
            ? [SalesPeriod.Today, SalesPeriod.Yesterday, SalesPeriod.Last7Days, SalesPeriod.ThisMonth, SalesPeriod.All, SalesPeriod.Custom]
            : [SalesPeriod.Today, SalesPeriod.Yesterday, SalesPeriod.Last7Days, SalesPeriod.ThisMonth, SalesPeriod.All];

    protected override async Task OnInitializedAsync()
    {
        // A failed device fetch is swallowed and leaves the list empty, so the device select then
        // offers only its all-phones entry.
        try { devices = await Api.GetDevicesAsync(); } catch { }
        // Prepends the empty all choice; the OptionText lambda in BuildRenderTree shows it as the
        // all-phones label.
        deviceNames = devices.Select(d => d.DeviceName).Prepend("").ToList();
        try
        {
            var ops = await Api.GetOperatorsAsync();
            operatorNames = ops.Prepend("").ToList();
        }
        catch { }

        // Each handler attached here is removed in DisposeAsync; keep both places in step when
        // adding subscriptions.
        Filters.Changed += OnFiltersChanged;
        Refresh.RefreshRequested += OnDataChanged;
    }

    /// <summary>
    /// The empty first entry means any operation; other values are shown through
    /// SalesFilterState.OperationLabel and sent unchanged as the operationType filter.
    /// </summary>
    private static readonly string[] OperationOptions = ["", "Transfer", "Deposit", "Withdrawal", "Purchase"];

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        Filters.Changed -= OnFiltersChanged;
        Refresh.RefreshRequested -= OnDataChanged;
        // Cancelling ends a pending debounce delay, so that ApplyAsync returns without touching
        // the grid.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
    }

    private void OnPeriodChanged(SalesPeriod period) => Filters.SetPeriod(period);
    /// <summary>
    /// Select changes reload at once; the search box asks for the debounced path because it reports
    /// every keystroke.
    /// </summary>
    private void OnFilterChanged() => Filters.NotifyChanged(false);
    private void OnSearchChanged() => Filters.NotifyChanged(debounce: true);

    private void OnFiltersChanged(bool debounce)
    {
        if (_disposed) return;
        // InvokeAsync runs ApplyAsync on the component's dispatcher whatever raised the event; the
        // returned task is discarded so the raiser is not held up.
        _ = InvokeAsync(() => ApplyAsync(debounce));
    }

    private async Task ApplyAsync(bool debounce)
    {
        // Any newer change cancels the previous pending one. Example: typing "abc" raises three
        // debounced changes; the first two delays are cancelled and return, and only the third
        // reaches ApplyFiltersAsync after SearchDebounceMs. A select change in between also
        // cancels a pending search, but its reload reads the current Filters, search text
        // included.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = null;

        if (debounce)
        {
            // Also kept in a local, because a later call may replace _searchCts before this delay
            // ends.
            var cts = _searchCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(SalesFilterState.SearchDebounceMs, cts.Token);
            }
            catch (TaskCanceledException)
            {
                // A later change took over and will do the reload itself.
                return;
            }
        }

        await ApplyFiltersAsync();
    }

    private async Task ApplyFiltersAsync()
    {
        // Loading is switched on before the page reset and off in finally, so the grid is not left
        // in its loading state if the refresh throws.
        _salesGrid?.SetLoadingState(true);
        try
        {
            // New filters change the result set, so the view goes back to the first page; an old
            // page index could point past the new total.
            await _pagination.SetCurrentPageIndexAsync(0);
            if (_salesGrid is not null)
            {
                await _salesGrid.RefreshDataAsync(true);
            }
        }
        finally
        {
            _salesGrid?.SetLoadingState(false);
        }
        // Re-renders so the paginator summary and the filter button's count show the new state.
        await InvokeAsync(StateHasChanged);
    }

    private async Task OpenFiltersAsync()
    {
        if (_filtersOpen) return;
        _filtersOpen = true;
        try
        {
            // The drawer receives the same Filters instance as State, so edits made there land in
            // the object this page reads from and listens to.
            await Dialog.ShowDrawerAsync<SalesFiltersDrawer>(options =>
            {
                options.Modal = false;
                options.Alignment = DialogAlignment.End;
                options.Size = DialogSize.Medium;
                options.Parameters.Add("State", Filters);
                // The leading empty all entry is dropped; the drawer gets only real operator
                // names.
                options.Parameters.Add("Operators", operatorNames.Where(o => o.Length > 0).ToList());
            });
        }
        finally
        {
            // Cleared in finally so a failed open does not leave the filters button locked.
            _filtersOpen = false;
        }
    }

    private async Task OnDataChanged(string[] scopes)
    {
        // Only broadcasts naming "all" or "sales" reload this page; an empty scope array does
        // nothing. Unlike ApplyFiltersAsync, no loading state is shown here.
        if (!scopes.Any(s => s == "all" || s == "sales")) return;
        await _pagination.SetCurrentPageIndexAsync(0);
        if (_salesGrid is not null)
        {
            await _salesGrid.RefreshDataAsync(true);
        }
        await InvokeAsync(StateHasChanged);
    }

    private async ValueTask<GridItemsProviderResult<SaleInfoDto>> ProvideSalesAsync(GridItemsProviderRequest<SaleInfoDto> request)
    {
        try
        {
             // The device filter holds a display name, mapped here to that device's MediaDrmId; a
             // name matching no loaded device gives null, so no device filter is sent.
             var deviceId = string.IsNullOrEmpty(Filters.DeviceName) ? null :
                devices.FirstOrDefault(d => d.DeviceName == Filters.DeviceName)?.MediaDrmId;

            // Empty strings from the selects mean all and are sent as null so the API applies no
            // filter for them.
            var operatorName = string.IsNullOrEmpty(Filters.OperatorName) ? null : Filters.OperatorName;
            var status = string.IsNullOrEmpty(Filters.Status) ? null : Filters.Status;
            var operationType = string.IsNullOrEmpty(Filters.OperationType) ? null : Filters.OperationType;
            // Whitespace-only search counts as none; otherwise surrounding spaces are trimmed off.
            var search = string.IsNullOrWhiteSpace(Filters.Search) ? null : Filters.Search.Trim();
            // Any non-empty activity other than "Mobile Money" is sent as "etopup".
            var activity = string.IsNullOrEmpty(Filters.Activity) ? null :
                Filters.Activity == "Mobile Money" ? "mm" : "etopup";

            // The period is turned into a from/to pair against the current local time on each
            // fetch, so a relative period follows the clock across reloads.
            var (from, to) = Filters.Range(DateTime.Now);

            // Grid paging maps straight through: StartIndex 50 with Count 25 asks for the third
            // page; a missing Count falls back to 25.
            var result = await Api.GetSalesAsync(
                request.StartIndex,
                request.Count ?? 25,
                deviceId,
                operatorName,
                status,
                search,
                from,
                to,
                activity,
                operationType);

            // A null result is shown as an empty page with a total of 0.
            return GridItemsProviderResult.From(
                items: result?.Items ?? new List<SaleInfoDto>(),
                totalItemCount: result?.TotalCount ?? 0);
        }
        catch
        {
            // Any failure shows an empty grid rather than an error, so the grid falls back to its
            // EmptyContent.
            return GridItemsProviderResult.From(new List<SaleInfoDto>(), 0);
        }
    }

    private int GetTotalPages()
    {
        var total = _pagination.TotalItemCount ?? 0;
        var itemsPerPage = _pagination.ItemsPerPage;
        // With no items the summary still reads page 1 of 1.
        if (total <= 0) return 1;
        // Ceiling division: 51 items at 25 per page give (51 + 24) / 25 = 3 pages.
        return (total + itemsPerPage - 1) / itemsPerPage;
    }

    private string GetPageRangeText()
    {
        var total = _pagination.TotalItemCount ?? 0;
        // No range text while the list is empty.
        if (total == 0) return "";
        var itemsPerPage = _pagination.ItemsPerPage;
        // The index is zero-based: on page index 2 with 25 per page and 51 items, start is 51 and
        // end is min(75, 51) = 51.
        var start = _pagination.CurrentPageIndex * itemsPerPage + 1;
        var end = Math.Min(start + itemsPerPage - 1, total);
        return $"{start}–{end} sur {total} éléments";
    }

    private static string StatusLabel(string s) => SalesFilterState.StatusLabel(s);

    private static bool IsMm(SaleInfoDto s) =>
      !string.IsNullOrEmpty(s.ProductType) &&
      !s.ProductType.Equals("ETOPUP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The actual bonus wins; the estimate is used only while ActualBonus is null.
    /// </summary>
    private static decimal BonusValue(SaleInfoDto s) => s.ActualBonus ?? s.EstimatedBonus;

    /// <summary>
    /// Example: ProductType "ETOPUP" with an operator name gives "Recharge " followed by that name;
    /// this ETOPUP test is case-sensitive. Otherwise the operation label is used, or ServiceName
    /// when OperationType is empty, and Trim drops the trailing space when the operator name is
    /// empty or null.
    /// </summary>
    private static string OperationText(SaleInfoDto s) =>
      ((s.ProductType == "ETOPUP"
         ? "Recharge"
         : string.IsNullOrEmpty(s.OperationType) ? s.ServiceName : SalesFilterState.OperationLabel(s.OperationType))
      + " " + s.OperatorName).Trim();

    /// <summary>
    /// Any status other than Success or Failed, null included, gets the third color.
    /// </summary>
    private static string StatusDot(string? status) => status switch
    {
        "Success" => "#0B9467",
        "Failed" => "#E24B4A",
        _ => "#EF9F27"
    };

    private async Task OnRowClick(FluentDataGridRow<SaleInfoDto> row)
    {
        // A click while the filters drawer is open only asks it to close, so that click does not
        // also open a sale.
        if (_filtersOpen)
        {
            Filters.RequestClose();
            return;
        }
        var sale = row.Item;
        if (sale is null) return;
        // Captured before the await, so once the detail loads the code can tell whether a drawer
        // was already shown when the click happened.
        var wasOpen = _drawerOpen;

        try
        {
            var detail = await Api.GetSaleDetailAsync(sale.DeviceMediaDrmId, sale.LocalId);
            // A null detail leaves any shown drawer as it is.
            if (detail is null) return;

            // A drawer is shown now: change its content through the shared holder instead of
            // opening a second one.
            if (_drawerOpen)
            {
                _detailHolder.Detail = detail;
                return;
            }

            // A drawer was shown at click time but closed while the detail loaded; the click is
            // dropped rather than reopening a drawer the user just closed.
            if (wasOpen) return;

            // Set before the await so clicks made while this drawer is shown take the update path
            // above.
            _drawerOpen = true;
            _detailHolder.Detail = detail;
            await Dialog.ShowDrawerAsync<SaleDetailDrawer>(options =>
            {
                options.Modal = false;
                options.Alignment = DialogAlignment.End;
                options.Size = DialogSize.Medium;
                options.Parameters.Add("Holder", _detailHolder);
            });
            // ShowDrawerAsync returns once the drawer is closed. The flag is cleared so the next
            // click opens a new drawer.
            _drawerOpen = false;
        }
        catch { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The render tree is written by hand: each sequence number is a fixed literal, unique
        // within the method, so Blazor's diff can match frames between renders. New frames need
        // new unused numbers; never compute them at run time.
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "0px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<FluentStack>(4);
            page.AddComponentParameter(5, "Orientation", Orientation.Horizontal);
            page.AddComponentParameter(6, "HorizontalGap", "8px");
            page.AddComponentParameter(7, "VerticalAlignment", VerticalAlignment.Center);
            page.AddAttribute(8, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<FluentText>(9);
                header.AddComponentParameter(10, "Size", TextSize.Size400);
                header.AddComponentParameter(11, "Weight", TextWeight.Semibold);
                header.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, "Ventes")));
                header.CloseComponent();
                header.AddMarkupContent(14, "<span style=\"flex:1;\"></span>");
                header.OpenComponent<FluentButton>(15);
                header.AddComponentParameter(16, "Appearance", ButtonAppearance.Primary);
                // Export is a separate page; none of the current filters are passed to it.
                header.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/export")));
                header.AddComponentParameter(18, "IconStart", new Icons.Regular.Size20.ArrowDownload());
                header.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, "Exporter")));
                header.CloseComponent();
            }));
            page.CloseComponent();

            page.OpenComponent<FluentStack>(21);
            page.AddComponentParameter(22, "Orientation", Orientation.Horizontal);
            page.AddComponentParameter(23, "HorizontalGap", "8px");
            page.AddComponentParameter(24, "Wrap", true);
            page.AddComponentParameter(25, "VerticalAlignment", VerticalAlignment.Center);
            page.AddAttribute(26, "ChildContent", (RenderFragment)(bar =>
            {
                bar.OpenComponent<FluentSelect<SalesPeriod, SalesPeriod>>(27);
                // Labels come from Filters.LabelFor, and changes go through SetPeriod rather than
                // setting the property directly.
                bar.AddComponentParameter(28, "Items", PeriodOptions);
                bar.AddComponentParameter(29, "Value", Filters.Period);
                bar.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<SalesPeriod>(this, OnPeriodChanged));
                bar.AddComponentParameter(31, "OptionText", (Func<SalesPeriod, string>)(p => Filters.LabelFor(p)));
                bar.AddComponentParameter(32, "Width", "190px");
                bar.CloseComponent();

                bar.OpenComponent<FluentSelect<string, string>>(33);
                bar.AddComponentParameter(34, "Items", deviceNames);
                bar.AddComponentParameter(35, "OptionText", (Func<string, string>)(d => string.IsNullOrEmpty(d) ? "Tous les téléphones" : d));
                bar.AddComponentParameter(36, "Width", "190px");
                bar.AddComponentParameter(37, "Value", Filters.DeviceName);
                bar.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    // Stores the new device name, then starts an immediate, non-debounced reload.
                    Filters.DeviceName = value;
                    OnFilterChanged();
                }));
                bar.AddComponentParameter(39, "ValueExpression", (Expression<Func<string>>)(() => Filters.DeviceName));
                bar.CloseComponent();

                bar.OpenComponent<FluentSelect<string, string>>(40);
                bar.AddComponentParameter(41, "Items", OperationOptions);
                bar.AddComponentParameter(42, "OptionText", (Func<string, string>)(o => string.IsNullOrEmpty(o) ? "Toutes les opérations" : SalesFilterState.OperationLabel(o)));
                bar.AddComponentParameter(43, "Width", "200px");
                bar.AddComponentParameter(44, "Value", Filters.OperationType);
                bar.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    Filters.OperationType = value;
                    OnFilterChanged();
                }));
                bar.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => Filters.OperationType));
                bar.CloseComponent();

                bar.AddMarkupContent(47, "<span style=\"flex:1;\"></span>");

                bar.OpenComponent<FluentTextInput>(48);
                bar.AddComponentParameter(49, "Appearance", TextInputAppearance.Outline);
                bar.AddComponentParameter(50, "Placeholder", "Client ou numéro");
                // Immediate makes ValueChanged fire as the user types, which is why
                // OnSearchChanged takes the debounced path.
                bar.AddComponentParameter(51, "Immediate", true);
                bar.AddComponentParameter(52, "Width", "220px");
                bar.AddComponentParameter(53, "Value", Filters.Search);
                bar.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    Filters.Search = value;
                    OnSearchChanged();
                }));
                bar.AddComponentParameter(55, "ValueExpression", (Expression<Func<string>>)(() => Filters.Search));
                bar.CloseComponent();

                bar.OpenComponent<FluentButton>(56);
                bar.AddComponentParameter(57, "Appearance", ButtonAppearance.Primary);
                bar.AddComponentParameter(58, "IconStart", new Icons.Regular.Size20.Filter());
                bar.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFiltersAsync));
                bar.AddAttribute(60, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(61, "Plus de filtres");
                    // Appends " · N" while advanced filters are set, for example " · 2" for two,
                    // and nothing when the count is zero.
                    text.AddContent(62, Filters.AdvancedCount > 0 ? $" · {Filters.AdvancedCount}" : "");
                }));
                bar.CloseComponent();
            }));
            page.CloseComponent();

            // Shares _pagination with the grid; its templates call GetTotalPages and
            // GetPageRangeText on each render.
            page.OpenComponent<FluentPaginator>(63);
            page.AddComponentParameter(64, "State", _pagination);
            page.AddAttribute(65, "SummaryTemplate", (RenderFragment)(summary =>
            {
                summary.OpenComponent<FluentText>(66);
                summary.AddComponentParameter(67, "Style", "margin-right:12px");
                summary.AddAttribute(68, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(69, "Page ");
                    // CurrentPageIndex is zero-based, so 1 is added for display.
                    text.AddContent(70, _pagination.CurrentPageIndex + 1);
                    text.AddContent(71, " sur ");
                    text.AddContent(72, GetTotalPages());
                }));
                summary.CloseComponent();
            }));
            page.AddAttribute(73, "PaginationTextTemplate", (RenderFragment)(range =>
            {
                range.OpenComponent<FluentText>(74);
                range.AddAttribute(75, "ChildContent", (RenderFragment)(text => text.AddContent(76, GetPageRangeText())));
                range.CloseComponent();
            }));
            page.CloseComponent();

            page.OpenComponent<FluentDataGrid<SaleInfoDto>>(77);
            // The grid calls ProvideSalesAsync for each page it needs; this component keeps no
            // list of sales itself.
            page.AddComponentParameter(78, "ItemsProvider", new GridItemsProvider<SaleInfoDto>(ProvideSalesAsync));
            page.AddComponentParameter(79, "Pagination", _pagination);
            page.AddComponentParameter(80, "StripedRows", true);
            page.AddComponentParameter(81, "ShowHover", true);
            page.AddComponentParameter(82, "GenerateHeader", DataGridGeneratedHeaderType.Sticky);
            page.AddComponentParameter(83, "DisplayMode", DataGridDisplayMode.Table);
            page.AddComponentParameter(84, "OnRowClick", EventCallback.Factory.Create<FluentDataGridRow<SaleInfoDto>>(this, OnRowClick));
            page.AddComponentParameter(85, "Style", "border:1px solid var(--colorNeutralStroke1);border-radius:2px;cursor:pointer;");
            page.AddAttribute(86, "EmptyContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<FluentText>(87);
                empty.AddAttribute(88, "ChildContent", (RenderFragment)(text => text.AddContent(89, "Aucune vente trouvée.")));
                empty.CloseComponent();
            }));
            page.AddAttribute(90, "LoadingContent", (RenderFragment)(loading =>
            {
                loading.OpenComponent<FluentStack>(91);
                loading.AddComponentParameter(92, "Orientation", Orientation.Vertical);
                loading.AddComponentParameter(93, "HorizontalAlignment", HorizontalAlignment.Center);
                loading.AddComponentParameter(94, "Style", "padding:24px;display:flex;align-items:center;justify-content:center;");
                loading.AddAttribute(95, "ChildContent", (RenderFragment)(progress =>
                {
                    progress.OpenComponent<FluentProgressBar>(96);
                    progress.AddComponentParameter(97, "Width", "100%");
                    progress.CloseComponent();
                }));
                loading.CloseComponent();
            }));
            page.AddAttribute(98, "ChildContent", (RenderFragment)(columns =>
            {
                columns.OpenComponent<TemplateColumn<SaleInfoDto>>(99);
                columns.AddComponentParameter(100, "Title", "Date");
                columns.AddAttribute(101, "ChildContent", (RenderFragment<SaleInfoDto>)(sale => cell =>
                {
                    cell.OpenComponent<FluentText>(102);
                    cell.AddAttribute(103, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(104, sale.CreatedAt.ToLocalTime().ToString("dd/MM · HH:mm"))));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<PropertyColumn<SaleInfoDto, string>>(105);
                columns.AddComponentParameter(106, "Property", (Expression<Func<SaleInfoDto, string>>)(s => s.DeviceName));
                columns.AddComponentParameter(107, "Title", "Téléphone");
                columns.CloseComponent();

                columns.OpenComponent<TemplateColumn<SaleInfoDto>>(108);
                columns.AddComponentParameter(109, "Title", "Client");
                columns.AddAttribute(110, "ChildContent", (RenderFragment<SaleInfoDto>)(sale => cell =>
                {
                    cell.OpenComponent<FluentText>(111);
                    cell.AddAttribute(112, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(113, string.IsNullOrWhiteSpace(sale.CustomerName) ? sale.PhoneNumber : sale.CustomerName)));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<TemplateColumn<SaleInfoDto>>(114);
                columns.AddComponentParameter(115, "Title", "Opération");
                columns.AddAttribute(116, "ChildContent", (RenderFragment<SaleInfoDto>)(sale => cell =>
                {
                    cell.OpenComponent<FluentText>(117);
                    cell.AddAttribute(118, "ChildContent", (RenderFragment)(text => text.AddContent(119, OperationText(sale))));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<TemplateColumn<SaleInfoDto>>(120);
                columns.AddComponentParameter(121, "Title", "Montant");
                columns.AddAttribute(122, "ChildContent", (RenderFragment<SaleInfoDto>)(sale => cell =>
                {
                    cell.OpenElement(123, "div");
                    cell.AddAttribute(124, "style", "text-align:right;");
                    cell.OpenComponent<FluentText>(125);
                    cell.AddAttribute(126, "ChildContent", (RenderFragment)(text =>
                    {
                        // N0 rounds to a whole number and uses the current culture's group
                        // separators.
                        text.AddContent(127, sale.Amount.ToString("N0"));
                        text.AddContent(128, " Ar");
                    }));
                    cell.CloseComponent();
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<TemplateColumn<SaleInfoDto>>(129);
                columns.AddComponentParameter(130, "Title", "Bonus");
                columns.AddAttribute(131, "ChildContent", (RenderFragment<SaleInfoDto>)(sale => cell =>
                {
                    cell.OpenElement(132, "div");
                    cell.AddAttribute(133, "style", "text-align:right;");
                    // Zero or negative bonuses show a dash; the two branches use different
                    // sequence numbers so the diff treats them as separate frames.
                    if (BonusValue(sale) > 0)
                    {
                        cell.OpenComponent<FluentText>(134);
                        cell.AddAttribute(135, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(136, BonusValue(sale).ToString("N0"));
                            text.AddContent(137, " Ar");
                        }));
                        cell.CloseComponent();
                    }
                    else
                    {
                        cell.OpenComponent<FluentText>(138);
                        cell.AddAttribute(139, "ChildContent", (RenderFragment)(text => text.AddContent(140, "—")));
                        cell.CloseComponent();
                    }
                    cell.CloseElement();
                }));
                columns.CloseComponent();

                columns.OpenComponent<TemplateColumn<SaleInfoDto>>(141);
                columns.AddComponentParameter(142, "Title", "Statut");
                columns.AddAttribute(143, "ChildContent", (RenderFragment<SaleInfoDto>)(sale => cell =>
                {
                    cell.OpenElement(144, "span");
                    cell.AddAttribute(145, "class", "dot");
                    // A colored dot from StatusDot, followed by the label from SalesFilterState.
                    cell.AddAttribute(146, "style", "background:" + StatusDot(sale.Status));
                    cell.CloseElement();
                    cell.OpenComponent<FluentText>(147);
                    cell.AddAttribute(148, "ChildContent", (RenderFragment)(text => text.AddContent(149, StatusLabel(sale.Status))));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            // Stores the grid instance once it renders, which fills _salesGrid for later reloads.
            page.AddComponentReferenceCapture(150, grid => _salesGrid = (FluentDataGrid<SaleInfoDto>)grid);
            page.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
