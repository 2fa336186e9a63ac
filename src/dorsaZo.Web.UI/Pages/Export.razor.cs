/*
 * Drives an export page that lets the user choose a data type, a period, a file format and
 * columns, then asks the server through WebApiClient to queue an export job and lists recent jobs
 * with their status and a download link. The page is built by hand in BuildRenderTree, and its
 * private fields act as the state that all handlers read and write. PeriodUtc turns the chosen
 * preset into UTC bounds, and both the sale count on the button and the export request use it.
 * OnInitializedAsync attaches SignalR handlers, loads the job list and column preferences, sets
 * the month preset and then fetches the count. DisposeAsync detaches the same handlers.
 */
using System.Linq.Expressions;
using System.Text.Json;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;
using Microsoft.JSInterop;

namespace dorsaZo.Web.UI.Pages;

/// <summary>
/// The page is served at /export and implements IAsyncDisposable so that DisposeAsync can unhook
/// the SignalR handlers it attached.
/// </summary>
[Route("/export")]
public class Export : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Holds one of the dataTypes entries, and only "Ventes" leads RefreshCountAsync to ask the
    /// server for a count.
    /// </summary>
    private string dataType = "Ventes";
    private DateTime? dateFrom;
    private DateTime? dateTo;
    private DateTime? customDate;
    private string formatChoisi = "XLSX";
    /// <summary>
    /// One of the six preset keys rendered as buttons; any key other than the first five falls into
    /// PeriodUtc's default branch, which is where "custom" is handled.
    /// </summary>
    private string periodPreset = "month";
    /// <summary>
    /// A null value means the count is unknown or not applicable, and the button then reads plain
    /// "Exporter".
    /// </summary>
    private int? _exportCount;
    private string errorMsg = "";
    private bool loading = false;
    /// <summary>
    /// Starts true so the first render shows only the progress bar in place of the job list until
    /// OnInitializedAsync finishes.
    /// </summary>
    private bool loadingExports = true;

    private readonly List<string> dataTypes = ["Ventes", "Transactions", "Les deux"];
    private List<ExportJobDto> exports = [];

    /// <summary>
    /// Static readonly fields are initialized before instance fields, so these start as the shared
    /// default arrays; the page only ever replaces these references and never writes into the
    /// arrays.
    /// </summary>
    private string[] ventesColumns = DefaultVentesColumns;
    private string[] transColumns = DefaultTransColumns;
    private static readonly string[] AllVentes = ["Type", "Date", "Opérateur", "Article", "Opération",
        "Montant", "Frais", "Bonus estimé", "Bonus réel", "Téléphone", "Nom", "TypeProduit", "Statut", "Référence", "LocalId"];
    private static readonly string[] AllTrans = ["Type", "LocalId", "Date", "Expéditeur", "Montant", "SmsHash"];
    private static readonly string[] DefaultVentesColumns = ["Date", "Opérateur", "Article", "Montant", "Téléphone", "Nom"];
    private static readonly string[] DefaultTransColumns = ["Date", "Expéditeur", "Montant"];

    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private SignalRService SignalR { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// Each render rebuilds the tree with fixed sequence literals, and Blazor's diffing relies on
    /// the same number always marking the same frame.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "16px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// The helpers take a base sequence number and use offsets from it, so the gaps between bases
    /// must cover each helper's offsets: section labels use base+5, preset buttons base+4, date
    /// pickers base+6 and format options base+8.
    /// </summary>
    private void RenderPage(RenderTreeBuilder b)
    {
        b.OpenComponent<FluentText>(4);
        b.AddComponentParameter(5, "Size", TextSize.Size400);
        b.AddComponentParameter(6, "Weight", TextWeight.Semibold);
        b.AddAttribute(7, "ChildContent", (RenderFragment)(c => c.AddContent(8, "Export")));
        b.CloseComponent();

        // Data type
        b.OpenComponent<FluentCard>(10);
        b.AddAttribute(11, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(12);
            card.AddComponentParameter(13, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(14, "VerticalGap", "8px");
            card.AddAttribute(15, "ChildContent", (RenderFragment)(s =>
            {
                RenderSectionLabel(s, 16, "Données");
                s.OpenComponent<FluentSelect<string, string>>(23);
                s.AddComponentParameter(24, "Items", dataTypes);
                s.AddComponentParameter(25, "Width", "200px");
                s.AddComponentParameter(26, "Value", dataType);
                // Changing the type reruns RefreshCountAsync, which clears the count first, so
                // switching away from "Ventes" also drops the number shown on the button.
                s.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
                {
                    dataType = value;
                    await RefreshCountAsync();
                }));
                // Supplies the bound field alongside Value and ValueChanged, the trio that Blazor
                // input components use for binding.
                s.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => dataType));
                s.CloseComponent();
            }));
            card.CloseComponent();
        }));
        b.CloseComponent();

        // Period
        b.OpenComponent<FluentCard>(30);
        b.AddAttribute(31, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(32);
            card.AddComponentParameter(33, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(34, "VerticalGap", "8px");
            card.AddAttribute(35, "ChildContent", (RenderFragment)(s =>
            {
                RenderSectionLabel(s, 36, "Période");
                s.OpenComponent<FluentStack>(43);
                s.AddComponentParameter(44, "Orientation", Orientation.Horizontal);
                s.AddComponentParameter(45, "HorizontalGap", "8px");
                s.AddComponentParameter(46, "Wrap", true);
                s.AddComponentParameter(47, "VerticalAlignment", VerticalAlignment.Center);
                s.AddAttribute(48, "ChildContent", (RenderFragment)(row =>
                {
                    RenderPresetButton(row, 49, "today", "Aujourd'hui");
                    RenderPresetButton(row, 55, "yesterday", "Hier");
                    RenderPresetButton(row, 61, "week", "7 derniers jours");
                    RenderPresetButton(row, 67, "month", "Ce mois");
                    RenderPresetButton(row, 73, "date", "Par date");
                    RenderPresetButton(row, 79, "custom", "Par période");

                    row.OpenComponent<FluentStack>(85);
                    row.AddComponentParameter(86, "Orientation", Orientation.Horizontal);
                    row.AddComponentParameter(87, "HorizontalGap", "8px");
                    row.AddComponentParameter(88, "Wrap", true);
                    row.AddComponentParameter(89, "VerticalAlignment", VerticalAlignment.Center);
                    row.AddComponentParameter(90, "Width", "auto");
                    row.AddComponentParameter(91, "Class", "-top-1");
                    row.AddAttribute(92, "ChildContent", (RenderFragment)(pickers =>
                    {
                        // The pickers appear only for the "date" and "custom" presets, but their
                        // fields keep their values when another preset is chosen, so going back
                        // shows the earlier dates.
                        if (periodPreset == "date")
                        {
                            RenderDatePicker(pickers, 93, "Date", "height: 30px;", customDate,
                                v => customDate = v, () => customDate);
                        }
                        if (periodPreset == "custom")
                        {
                            RenderDatePicker(pickers, 100, "Du", "height:30px;", dateFrom,
                                v => dateFrom = v, () => dateFrom);
                            RenderDatePicker(pickers, 108, "Au", "height:30px;", dateTo,
                                v => dateTo = v, () => dateTo);
                        }
                    }));
                    row.CloseComponent();
                }));
                s.CloseComponent();
            }));
            card.CloseComponent();
        }));
        b.CloseComponent();

        // Format
        b.OpenComponent<FluentCard>(116);
        b.AddAttribute(117, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(118);
            card.AddComponentParameter(119, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(120, "VerticalGap", "8px");
            card.AddAttribute(121, "ChildContent", (RenderFragment)(s =>
            {
                RenderSectionLabel(s, 122, "Format");
                s.OpenElement(129, "div");
                s.AddAttribute(130, "class", "lic-opt");
                // The description string is emitted as raw markup through AddMarkupContent, which
                // is why it carries its own span and b tags.
                RenderFormatOption(s, 131, "XLSX", new Size20.DocumentTable(),
                    "<span><b>Excel</b><span>.xlsx · conseillé</span></span>");
                RenderFormatOption(s, 141, "CSV", new Size20.DocumentText(),
                    "<span><b>CSV</b><span>.csv · pour d'autres logiciels</span></span>");
                s.CloseElement();
            }));
            card.CloseComponent();
        }));
        b.CloseComponent();

        b.OpenComponent<FluentLink>(151);
        b.AddComponentParameter(152, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenColumnDialog));
        b.AddAttribute(153, "ChildContent", (RenderFragment)(c => c.AddContent(154, "Personnaliser les colonnes")));
        b.CloseComponent();

        b.OpenComponent<FluentButton>(156);
        b.AddComponentParameter(157, "Appearance", ButtonAppearance.Primary);
        b.AddComponentParameter(158, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        // Mirrors the loading flag, which ExportAsync sets for the duration of the request.
        b.AddComponentParameter(159, "Loading", loading);
        b.AddComponentParameter(160, "IconStart", new Size20.ArrowDownload());
        b.AddAttribute(161, "ChildContent", (RenderFragment)(c => c.AddContent(162, ExportButtonLabel())));
        b.CloseComponent();

        b.OpenComponent<FluentText>(164);
        b.AddComponentParameter(165, "Size", TextSize.Size200);
        b.AddComponentParameter(166, "Color", Color.Neutral);
        b.AddAttribute(167, "ChildContent", (RenderFragment)(c => c.AddContent(168,
            "Un gros volume peut prendre quelques minutes. Vous pouvez fermer cette page, une notification vous avertira.")));
        b.CloseComponent();

        // ExportAsync clears errorMsg at its start, so the bar disappears when a new export is
        // attempted.
        if (!string.IsNullOrEmpty(errorMsg))
        {
            b.OpenComponent<FluentMessageBar>(169);
            b.AddComponentParameter(170, "Intent", MessageBarIntent.Error);
            b.AddAttribute(171, "ChildContent", (RenderFragment)(c => c.AddContent(172, errorMsg)));
            b.CloseComponent();
        }

        // Returning here skips the job list and the status legend until the initial load has
        // finished.
        if (loadingExports)
        {
            b.OpenComponent<FluentProgressBar>(173);
            b.CloseComponent();
            return;
        }

        if (exports.Count > 0)
        {
            b.OpenComponent<FluentCard>(174);
            b.AddAttribute(175, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<FluentStack>(176);
                card.AddComponentParameter(177, "Orientation", Orientation.Vertical);
                card.AddComponentParameter(178, "VerticalGap", "4px");
                card.AddAttribute(179, "ChildContent", (RenderFragment)RenderExportList);
                card.CloseComponent();
            }));
            b.CloseComponent();

            b.OpenComponent<FluentText>(219);
            b.AddComponentParameter(220, "Size", TextSize.Size200);
            b.AddComponentParameter(221, "Color", Color.Neutral);
            b.AddAttribute(222, "ChildContent", (RenderFragment)(c => c.AddContent(223,
                "Statuts : en file d'attente → génération en cours → prêt (ou échec, avec réessai).")));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// For each job, the row shows its file name, or "Export " plus the lowercased format when the
    /// name is blank, then a date subtitle. Completed jobs get a download link, and every other
    /// status gets a coloured dot with its label. The same sequence numbers are reused on every
    /// iteration.
    /// </summary>
    private void RenderExportList(RenderTreeBuilder s)
    {
        RenderSectionLabel(s, 180, "Derniers exports");
        foreach (var job in exports)
        {
            s.OpenElement(186, "div");
            s.AddAttribute(187, "class", "exp-row");

            s.OpenElement(188, "div");
            s.OpenComponent<FluentText>(189);
            s.AddComponentParameter(190, "Size", TextSize.Size200);
            s.AddComponentParameter(191, "Weight", TextWeight.Semibold);
            s.AddAttribute(192, "ChildContent", (RenderFragment)(c => c.AddContent(193,
                string.IsNullOrWhiteSpace(job.FileName) ? "Export " + job.Format.ToLower() : job.FileName)));
            s.CloseComponent();
            s.OpenComponent<FluentText>(195);
            s.AddComponentParameter(196, "Size", TextSize.Size200);
            s.AddComponentParameter(197, "Style", "color:var(--colorNeutralForeground2);");
            s.AddAttribute(198, "ChildContent", (RenderFragment)(c => c.AddContent(199, ExportSubtitle(job))));
            s.CloseComponent();
            s.CloseElement();

            s.OpenElement(201, "div");
            if (job.Status == "Completed")
            {
                s.OpenComponent<FluentLink>(202);
                // The foreach variable is fresh on each iteration in C#, so each link captures and
                // downloads its own job's id.
                s.AddComponentParameter(203, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(job.JobId)));
                s.AddAttribute(204, "ChildContent", (RenderFragment)(c => c.AddContent(205, "Télécharger")));
                s.CloseComponent();
            }
            else
            {
                s.OpenComponent<FluentStack>(206);
                s.AddComponentParameter(207, "Orientation", Orientation.Horizontal);
                s.AddComponentParameter(208, "VerticalAlignment", VerticalAlignment.Center);
                s.AddComponentParameter(209, "HorizontalGap", "4px");
                s.AddAttribute(210, "ChildContent", (RenderFragment)(st =>
                {
                    st.OpenElement(211, "span");
                    st.AddAttribute(212, "class", "dot");
                    st.AddAttribute(213, "style", "background:" + StatusDot(job.Status));
                    st.CloseElement();
                    st.OpenComponent<FluentText>(215);
                    st.AddComponentParameter(216, "Size", TextSize.Size200);
                    st.AddAttribute(217, "ChildContent", (RenderFragment)(c => c.AddContent(218, StatusText(job.Status))));
                    st.CloseComponent();
                }));
                s.CloseComponent();
            }
            s.CloseElement();

            s.CloseElement();
        }
    }

    /// <summary>
    /// Uses sequence numbers seq to seq+5, so a caller must leave six numbers free after the base.
    /// </summary>
    private static void RenderSectionLabel(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenComponent<FluentText>(seq);
        b.AddComponentParameter(seq + 1, "Size", TextSize.Size200);
        b.AddComponentParameter(seq + 2, "Weight", TextWeight.Semibold);
        b.AddComponentParameter(seq + 3, "Style", "color:var(--colorNeutralForeground2);");
        b.AddAttribute(seq + 4, "ChildContent", (RenderFragment)(c => c.AddContent(seq + 5, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// The selected preset is drawn as Primary and the others as Outline, and a click calls
    /// SetPreset with a count refresh.
    /// </summary>
    private void RenderPresetButton(RenderTreeBuilder b, int seq, string preset, string label)
    {
        b.OpenComponent<FluentButton>(seq);
        b.AddComponentParameter(seq + 1, "Appearance", periodPreset == preset ? ButtonAppearance.Primary : ButtonAppearance.Outline);
        b.AddComponentParameter(seq + 2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPreset(preset, true)));
        b.AddAttribute(seq + 3, "ChildContent", (RenderFragment)(c => c.AddContent(seq + 4, label)));
        b.CloseComponent();
    }

    /// <summary>
    /// A picked date is stored through the setValue delegate and then triggers a new count; the
    /// expression is passed on as ValueExpression so the picker knows which field it is bound to.
    /// </summary>
    private void RenderDatePicker(RenderTreeBuilder b, int seq, string label, string style, DateTime? value,
        Action<DateTime?> setValue, Expression<Func<DateTime?>> valueExpression)
    {
        b.OpenComponent<FluentDatePicker<DateTime?>>(seq);
        b.AddComponentParameter(seq + 1, "Label", label);
        b.AddComponentParameter(seq + 2, "Width", "150px");
        b.AddComponentParameter(seq + 3, "Style", style);
        b.AddComponentParameter(seq + 4, "Value", value);
        b.AddComponentParameter(seq + 5, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, async v =>
        {
            setValue(v);
            await RefreshCountAsync();
        }));
        b.AddComponentParameter(seq + 6, "ValueExpression", valueExpression);
        b.CloseComponent();
    }

    /// <summary>
    /// The button gets the "pri" class when its format is selected; a click only sets formatChoisi,
    /// with no count refresh, because the format does not affect the period.
    /// </summary>
    private void RenderFormatOption(RenderTreeBuilder b, int seq, string format, Icon icon, string descriptionMarkup)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "class", "lic-optrow " + (formatChoisi == format ? "pri" : ""));
        b.AddAttribute(seq + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => formatChoisi = format));
        b.OpenElement(seq + 3, "span");
        b.AddAttribute(seq + 4, "class", "ic");
        b.OpenComponent<FluentIcon<Icon>>(seq + 5);
        b.AddComponentParameter(seq + 6, "Value", icon);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(seq + 8, descriptionMarkup);
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        loadingExports = true;
        // The handlers are attached even if the first export list fails to load, so exports still
        // appear as they are made.
        SignalR.ExportProcessing += OnExportProcessing;
        SignalR.ExportReady += OnExportReady;
        SignalR.NotificationReceived += OnNotificationReceived;
        try
        {
            exports = await Api.GetExportsAsync();
            await LoadColumnsAsync();
        }
        catch { errorMsg = "Erreur de connexion au serveur."; }

        // The count refresh is suppressed here because it is awaited explicitly below after
        // loadingExports is cleared, which avoids issuing two count requests.
        SetPreset("month", refreshCount: false);
        loadingExports = false;
        await RefreshCountAsync();
    }

    /// <summary>
    /// Choosing "date" with no date yet fills in today. The refresh task is discarded rather than
    /// awaited, so the click handler returns while the count loads.
    /// </summary>
    private void SetPreset(string preset, bool refreshCount = true)
    {
        periodPreset = preset;
        if (preset == "date" && customDate is null)
            customDate = DateTime.Today;
        if (refreshCount)
            _ = RefreshCountAsync();
    }

    /// <summary>
    /// Computes the UTC bounds that match the selected period filter.
    /// Returns (From, To); a null bound means the period is open on that side.
    /// </summary>
    private (DateTime? From, DateTime? To) PeriodUtc()
    {
        // Takes the calendar date as local midnight and converts it to UTC; for example, in a
        // UTC+2 zone, local midnight of a day becomes 22:00 UTC on the previous day.
        static DateTime DayStartUtc(DateTime d)
            => DateTime.SpecifyKind(d.Date, DateTimeKind.Local).ToUniversalTime();

        var today = DateTime.Today;

        switch (periodPreset)
        {
            case "today":
                return (DayStartUtc(today), DayStartUtc(today.AddDays(1)));
            case "yesterday":
                return (DayStartUtc(today.AddDays(-1)), DayStartUtc(today));
            case "week":
                // A rolling window of exactly seven days back from the current instant, not
                // aligned to midnight, with no upper bound.
                return (DateTime.UtcNow.AddDays(-7), null);
            case "month":
                // Starts at local midnight on the first of the current month and leaves the end
                // open.
                return (DayStartUtc(new DateTime(today.Year, today.Month, 1)), null);
            case "date":
            {
                // A future date is clamped to today, and the range covers that one local day, from
                // its start up to the next day's start.
                var d = customDate?.Date ?? today;
                if (d > today) d = today;
                return (DayStartUtc(d), DayStartUtc(d.AddDays(1)));
            }
            default:
            {
                // A reversed range is swapped, so from the 10th to the 3rd becomes the 3rd to the
                // 10th. Future dates are clamped to today, and the end is the last tick of the
                // "to" day, unlike the exclusive next-day bound used by "today" and "date". With
                // only "from", the range ends with that same day; with only "to", the start stays
                // open.
                var from = dateFrom?.Date;
                var to   = dateTo?.Date;
                if (from is not null && to is not null && from > to)
                { (from, to) = (to, from); }
                // Lifted comparison with null yields false, so a missing bound stays null here.
                if (from > today) from = today;
                if (to > today) to = today;
                DateTime? start = from is null ? null : DayStartUtc(from.Value);
                DateTime? end = to is not null
                    ? DayStartUtc(to.Value.Date.AddDays(1)).AddTicks(-1)
                    : from is not null ? DayStartUtc(from.Value.AddDays(1)).AddTicks(-1) : null;
                return (start, end);
            }
        }
    }

    /// <summary>
    /// A generation number raised on every count refresh, so that an older response can be
    /// recognised as stale.
    /// </summary>
    private int _countRequest;

    /// <summary>
    /// The count is cleared and the generation raised before the "Ventes" check, so switching to
    /// another type also voids any Ventes request still in flight. Errors leave the count null. The
    /// final re-render goes through InvokeAsync because this can run from event callbacks.
    /// </summary>
    private async Task RefreshCountAsync()
    {
        _exportCount = null;
        var request = ++_countRequest;
        if (dataType != "Ventes") return;
        try
        {
            var (from, to) = PeriodUtc();
            var stats = await Api.GetSalesStatsAsync(from: from, to: to);
            // Only the newest request sets the count; an earlier one answering late is dropped.
            if (request == _countRequest) _exportCount = stats?.TotalCount;
        }
        catch { /* bouton reste "Exporter" */ }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The property pattern matches only a non-null count; for example, 42 gives "Exporter 42
    /// ventes".
    /// </summary>
    private string ExportButtonLabel() =>
        dataType == "Ventes" && _exportCount is { } n ? $"Exporter {n} ventes" : "Exporter";

    private async Task LoadColumnsAsync()
    {
        ventesColumns = await LoadColumnPrefAsync("ventes", DefaultVentesColumns);
        transColumns  = await LoadColumnPrefAsync("transactions", DefaultTransColumns);
    }

    /// <summary>
    /// A JavaScript error, malformed JSON, a missing entry or an empty array all lead to the
    /// fallback, so a loaded preference never leaves the column list empty.
    /// </summary>
    private async Task<string[]> LoadColumnPrefAsync(string key, string[] fallback)
    {
        try
        {
            var raw = await JS.InvokeAsync<string?>("storageGet", ColumnStorageKey(key));
            if (raw != null)
            {
                var cols = System.Text.Json.JsonSerializer.Deserialize<string[]>(raw);
                if (cols != null && cols.Length > 0) return cols;
            }
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Loading and saving both go through this method so they use the same key: "ventes" maps to
    /// "export_columns_ventes_v2", and "transactions" maps to "export_columns_transactions".
    /// </summary>
    private static string ColumnStorageKey(string key) =>
        key == "ventes" ? "export_columns_ventes_v2" : "export_columns_" + key;

    private async Task OpenColumnDialog()
    {
        // Determine which data type to edit
        var isVentes = dataType is "Ventes" or "Les deux";
        var allColumns = isVentes ? AllVentes : AllTrans;
        var dataKey = isVentes ? "ventes" : "transactions";
        string[] preselected = isVentes ? ventesColumns : transColumns;
        if (preselected.Length == 0) preselected = DefaultVentesColumns;

        var dialog = await Dialog.ShowDialogAsync<ColumnEditorDialog>(options =>
        {
            options.Parameters.Add("DataType", dataKey);
            options.Parameters.Add("AllColumns", allColumns);
            options.Parameters.Add("Preselected", preselected);
        });

        // A cancelled dialog or an empty selection changes nothing, so neither column list can
        // become empty through this path.
        if (dialog.Cancelled) return;

        var result = dialog.GetValue<string[]>();
        if (result == null || result.Length == 0) return;

        if (isVentes) ventesColumns = result;
        else transColumns = result;

        // Persist per-type preferences
        await SaveColumnsAsync(isVentes);
    }

    /// <summary>
    /// Serializes the current list for the chosen type and stores it through the JS storageSet
    /// function; a failure here is not caught and propagates to the link's click callback.
    /// </summary>
    private async Task SaveColumnsAsync(bool isVentes)
    {
        var key = isVentes ? "ventes" : "transactions";
        var json = System.Text.Json.JsonSerializer.Serialize(isVentes ? ventesColumns : transColumns);
        await JS.InvokeVoidAsync("storageSet", ColumnStorageKey(key), json);
    }

    /// <summary>
    /// Reloads the whole job list rather than updating the single job.
    /// </summary>
    private async Task OnExportProcessing(string jobId)
    {
        await RefreshExportsAsync();
    }

    private async Task OnExportReady(string jobId)
    {
        await RefreshExportsAsync();
    }

    /// <summary>
    /// Other notification types are ignored by this page.
    /// </summary>
    private async Task OnNotificationReceived(NotificationDto notif)
    {
        if (notif.Type == "export_ready")
            await RefreshExportsAsync();
    }

    /// <summary>
    /// On failure the previous list stays in place. StateHasChanged goes through InvokeAsync
    /// because SignalR events may arrive outside the renderer's context.
    /// </summary>
    private async Task RefreshExportsAsync()
    {
        try { exports = await Api.GetExportsAsync(); } catch { }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Removing the same three handlers stops the service from calling into a page that has been
    /// disposed; there is no asynchronous work to wait for.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        SignalR.ExportProcessing -= OnExportProcessing;
        SignalR.ExportReady -= OnExportReady;
        SignalR.NotificationReceived -= OnNotificationReceived;
        await Task.CompletedTask;
    }

    /// <summary>
    /// A null result from the API shows an export error. On success, the job list is reloaded so
    /// the new job appears, and the finally block always resets the loading flag. A thrown
    /// exception from either call shows the connection message.
    /// </summary>
    private async Task ExportAsync()
    {
        loading = true;
        errorMsg = "";
        try
        {
            var (from, to) = PeriodUtc();
            var request = new ExportRequestDto
            {
                Format = formatChoisi,
                DataType = dataType,
                DateFrom = from,
                DateTo   = to,
                // "Les deux" sends the sales columns, the ones its column dialog edits.
                Columns = dataType == "Transactions" ? transColumns : ventesColumns
            };
            var result = await Api.ExportAsync(request);
            if (result == null) { errorMsg = "Erreur lors de l'exportation."; return; }
            exports = await Api.GetExportsAsync();
            await InvokeAsync(StateHasChanged);
        }
        catch { errorMsg = "Erreur de connexion au serveur."; }
        finally { loading = false; }
    }

    /// <summary>
    /// When the API returns no file, nothing happens. The name comes from the job in the current
    /// list, or "export.xlsx" when the job is missing or has no name, and the bytes, name and
    /// content type are handed to the JS downloadFile function.
    /// </summary>
    private async Task DownloadFile(string jobId)
    {
        var file = await Api.DownloadExportAsync(jobId);
        if (file is null) return;
        var job = exports.FirstOrDefault(j => j.JobId == jobId);
        var fileName = job?.FileName ?? "export.xlsx";
        await JS.InvokeVoidAsync("downloadFile", file.Value.Data, fileName, file.Value.ContentType);
    }

    /// <summary>
    /// Uses the completion time when present, otherwise the request time, converted to local time
    /// and formatted as day, short month and year; the record count is appended only when it is
    /// positive.
    /// </summary>
    private static string ExportSubtitle(ExportJobDto job)
    {
        var dt = job.CompletedAt ?? job.RequestedAt;
        var when = dt.ToLocalTime().ToString("d MMM yyyy");
        return job.RecordCount > 0 ? $"{when} · {job.RecordCount} ventes" : when;
    }

    /// <summary>
    /// Any status other than "Completed" or "Failed", such as "Pending" or "Processing", gets the
    /// third colour.
    /// </summary>
    private static string StatusDot(string s) => s switch
    {
        "Completed" => "#0B9467",
        "Failed"    => "#E24B4A",
        _           => "#EF9F27",
    };

    private BadgeColor StatusColor(string s) => s switch
    {
        "Completed" => BadgeColor.Success,
        "Failed" => BadgeColor.Danger,
        _ => BadgeColor.Warning
    };

    /// <summary>
    /// An unrecognised status is shown as its raw string.
    /// </summary>
    private string StatusText(string s) => s switch
    {
        "Completed" => "Prêt",
        "Failed" => "Échec",
        "Pending" => "En file d'attente",
        "Processing" => "Génération…",
        _ => s
    };
}
