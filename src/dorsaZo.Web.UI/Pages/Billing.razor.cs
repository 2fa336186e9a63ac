/*
 * Renders the billing page by building its render tree in code rather than from markup.
 * OnInitializedAsync loads the subscription status once through the API client, fills the payments
 * queryable and clears the loading flag; until then the tree holds only the title and a progress
 * bar. RenderContent then picks a layout from the loaded status: either an empty state that links
 * to the offers, or an optional quota card followed by a payment history shown as a grid or as a
 * short note. The quota card and the payments grid read the shared status and _paymentsQuery
 * fields, and BackupAge turns the last backup time into a relative French label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Linq.Expressions;
using dorsaZo.Shared.Dtos;
using System.Net.Http.Json;
using dorsaZo.Web.UI.Services;

namespace dorsaZo.Web.UI.Pages;

/// <summary>
/// Billing page. Shows the synced-sales quota, the time of the last cloud
/// backup and the payment history; with no payments and no quota warning it
/// points the user to the offers.
/// </summary>
[Route("/billing")]
public class Billing : ComponentBase
{
    /// <summary>
    /// Null until the API call returns, and stays null if the call throws, so every render path
    /// reads it through null-conditional access.
    /// </summary>
    private SubscriptionStatusDto? status;
    /// <summary>
    /// Starts true because the first render can happen before the awaited API call completes; that
    /// render then shows only the title and a progress bar instead of deciding a layout on a null
    /// status.
    /// </summary>
    private bool loading = true;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private TokenService TokenService { get; set; } = null!;
    /// <summary>
    /// Source of the subscription status, called once from OnInitializedAsync.
    /// </summary>
    [Inject] private WebApiClient Api { get; set; } = null!;

    // Queryable over the payment rows drives a FluentDataGrid client-side;
    // rebuilt in OnInitializedAsync once the status response arrives.
    private System.Linq.IQueryable<PaymentTransactionDto> _paymentsQuery =
        Enumerable.Empty<PaymentTransactionDto>().AsQueryable();

    /// <summary>
    /// The root vertical stack takes RenderContent as its ChildContent, so every re-render of this
    /// component rebuilds the whole page body from the current field values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "20px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentText>(4);
        builder.AddComponentParameter(5, "Size", TextSize.Size500);
        builder.AddComponentParameter(6, "Weight", TextWeight.Semibold);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, "Facturation")));
        builder.CloseComponent();

        // Returning here keeps the quota card and history from rendering against a status that has
        // not loaded yet.
        if (loading)
        {
            builder.OpenComponent<FluentProgressBar>(9);
            builder.CloseComponent();
            return;
        }

        var quotaUsage = status?.QuotaUsage;
        // Empty state needs a loaded status with zero payments and a quota that is absent or
        // neither alerting nor over. When status is null, the null-conditional count compares null
        // to 0, which is false, so a failed load falls through to the history header and the "no
        // payment" note instead.
        if (status?.Payments.Count == 0 && (quotaUsage == null || (!quotaUsage.Alert && !quotaUsage.IsOverQuota)))
        {
            RenderEmptyState(builder);
            return;
        }

        // Reached with zero payments only when the quota alerts or is over, so in that case the
        // warning card still shows above an empty history.
        if (quotaUsage != null)
        {
            RenderQuotaCard(builder, quotaUsage);
        }

        builder.OpenComponent<FluentText>(90);
        builder.AddComponentParameter(91, "Size", TextSize.Size300);
        builder.AddComponentParameter(92, "Weight", TextWeight.Semibold);
        builder.AddComponentParameter(93, "Style", "margin-top:16px;");
        builder.AddAttribute(94, "ChildContent", (RenderFragment)(text => text.AddContent(95, "Historique des paiements")));
        builder.CloseComponent();

        // A null status makes this comparison false as well, so only a loaded, non-empty list
        // reaches the grid; the return skips the fallback note below.
        if (status?.Payments.Count > 0)
        {
            RenderPaymentsGrid(builder);
            return;
        }

        // Shown when there are no payments but the page did not take the empty-state branch, for
        // example zero payments with a quota alert, or a failed load.
        builder.OpenComponent<FluentText>(132);
        builder.AddComponentParameter(133, "Size", TextSize.Size200);
        builder.AddComponentParameter(134, "Style", "color:#999;");
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(text => text.AddContent(136, "Aucun paiement enregistré.")));
        builder.CloseComponent();
    }

    private void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(10);
        builder.AddComponentParameter(11, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(12, "VerticalGap", "12px");
        builder.AddComponentParameter(13, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(14, "Style", "text-align:center;padding:32px 0;");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<FluentIcon<Icons.Regular.Size32.Receipt>>(16);
            stack.AddComponentParameter(17, "Value", new Icons.Regular.Size32.Receipt());
            stack.AddComponentParameter(18, "Style", "color:var(--colorNeutralForeground3);");
            stack.CloseComponent();

            stack.OpenComponent<FluentText>(20);
            stack.AddComponentParameter(21, "Size", TextSize.Size400);
            stack.AddComponentParameter(22, "Weight", TextWeight.Semibold);
            stack.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, "Aucun paiement pour l'instant")));
            stack.CloseComponent();

            stack.OpenComponent<FluentText>(26);
            stack.AddComponentParameter(27, "Size", TextSize.Size200);
            stack.AddComponentParameter(28, "Style", "color:var(--colorNeutralForeground2);max-width:280px;");
            stack.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
                text.AddContent(30, "Vos paiements et vos reçus apparaîtront ici dès votre premier achat.")));
            stack.CloseComponent();

            // Outline button leading to the activation page; the query string tells that page the
            // visit came from here.
            stack.OpenComponent<FluentButton>(32);
            stack.AddComponentParameter(33, "Appearance", ButtonAppearance.Outline);
            stack.AddComponentParameter(34, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/activate?from=license")));
            stack.AddComponentParameter(35, "Style", "margin-top:6px;");
            stack.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, "Voir les offres")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderQuotaCard(RenderTreeBuilder builder, QuotaUsageDto quota)
    {
        // Over-quota takes precedence: alerting is forced false when over, so the card uses at
        // most one of the red and amber styles and messages.
        bool over = quota.IsOverQuota;
        bool alerting = quota.Alert && !over;

        builder.OpenComponent<FluentCard>(38);
        builder.AddComponentParameter(39, "Padding", "pa-3 ");
        builder.AddComponentParameter(40, "Style",
            over ? "background:#FCEBEB;margin-bottom:16px;" : alerting ? "background:#FAEEDA;margin-bottom:16px;" : "margin-bottom:16px;");
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(42);
            card.AddComponentParameter(43, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(44, "VerticalGap", "8px");
            card.AddAttribute(45, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<FluentStack>(46);
                stack.AddComponentParameter(47, "Orientation", Orientation.Horizontal);
                stack.AddComponentParameter(48, "HorizontalAlignment", HorizontalAlignment.SpaceBetween);
                stack.AddComponentParameter(49, "VerticalAlignment", VerticalAlignment.Center);
                stack.AddAttribute(50, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<FluentText>(51);
                    row.AddComponentParameter(52, "Weight", TextWeight.Semibold);
                    row.AddComponentParameter(53, "Size", TextSize.Size200);
                    row.AddComponentParameter(54, "Style", over ? "color:#A32D2D;" : alerting ? "color:#BA7517;" : "");
                    row.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, "Volume de ventes synchronisées")));
                    row.CloseComponent();

                    row.OpenComponent<FluentText>(58);
                    row.AddComponentParameter(59, "Size", TextSize.Size200);
                    row.AddComponentParameter(60, "Weight", TextWeight.Semibold);
                    row.AddComponentParameter(61, "Style", over ? "color:#A32D2D;" : "");
                    row.AddAttribute(62, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(63, quota.Used);
                        text.AddContent(64, " / ");
                        text.AddContent(65, quota.Quota);
                    }));
                    row.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<FluentProgressBar>(67);
                stack.AddComponentParameter(68, "Min", 0);
                // Max is clamped to at least 1 so a zero quota still gives the bar a non-empty
                // range.
                stack.AddComponentParameter(69, "Max", Math.Max(1, quota.Quota));
                // Value is capped at the quota so overuse fills the bar instead of overflowing it:
                // used 1200 of 1000 gives a value of 1000, a full bar.
                stack.AddComponentParameter(70, "Value", Math.Min(quota.Quota, quota.Used));
                stack.AddComponentParameter(71, "Style", "width:100%;");
                stack.CloseComponent();

                // The "updated" line is shown only when the status carries a backup time; the time
                // comes from the page-level status, not from the quota object passed in.
                if (status?.LastBackupAt is DateTime backedUpAt)
                {
                    stack.OpenComponent<FluentText>(72);
                    stack.AddComponentParameter(73, "Size", TextSize.Size100);
                    stack.AddComponentParameter(74, "Style", "color:#666;");
                    stack.AddAttribute(75, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(76, "Mis à jour ");
                        text.AddContent(77, BackupAge(backedUpAt));
                    }));
                    stack.CloseComponent();
                }

                // This return leaves only the stack's child-content lambda, ending the card body
                // after the over-quota message; alerting is already false here, so no amber text
                // could follow anyway.
                if (over)
                {
                    stack.OpenComponent<FluentText>(78);
                    stack.AddComponentParameter(79, "Size", TextSize.Size200);
                    stack.AddComponentParameter(80, "Style", "color:#A32D2D;");
                    stack.AddAttribute(81, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(82,
                            "Quota atteint : la sauvegarde cloud est en attente jusqu'à la prochaine période. " +
                            "Les ventes ne sont pas perdues — elles se synchroniseront dès la période suivante.")));
                    stack.CloseComponent();
                    return;
                }

                if (alerting)
                {
                    stack.OpenComponent<FluentText>(83);
                    stack.AddComponentParameter(84, "Size", TextSize.Size200);
                    stack.AddComponentParameter(85, "Style", "color:#BA7517;");
                    stack.AddAttribute(86, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(87, "Vous approchez de votre quota mensuel (");
                        // Ratio is scaled to a whole percentage: a ratio of 0.856 becomes 85.6 and
                        // rounds to 86.
                        text.AddContent(88, Math.Round(quota.Ratio * 100d, 0));
                        text.AddContent(89, " % utilisé). Pensez à préparer l'ajustement de votre formule.");
                    }));
                    stack.CloseComponent();
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderPaymentsGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentDataGrid<PaymentTransactionDto>>(96);
        // The grid reads the queryable built in OnInitializedAsync, so its rows reflect only the
        // status loaded at startup.
        builder.AddComponentParameter(97, "Items", _paymentsQuery);
        builder.AddComponentParameter(98, "ResizableColumns", true);
        builder.AddComponentParameter(99, "ShowHover", true);
        builder.AddComponentParameter(100, "GenerateHeader", DataGridGeneratedHeaderType.Sticky);
        builder.AddComponentParameter(101, "Style", "border:1px solid var(--colorNeutralStroke1);border-radius:2px;");
        builder.AddComponentParameter(102, "DisplayMode", DataGridDisplayMode.Table);
        builder.AddAttribute(103, "ChildContent", (RenderFragment)(columns =>
        {
            columns.OpenComponent<TemplateColumn<PaymentTransactionDto>>(104);
            columns.AddComponentParameter(105, "Title", "Date");
            columns.AddAttribute(106, "ChildContent", (RenderFragment<PaymentTransactionDto>)(context => cell =>
            {
                cell.OpenComponent<FluentText>(107);
                cell.AddAttribute(108, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(109, context.ConfirmedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"))));
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<PaymentTransactionDto>>(111);
            columns.AddComponentParameter(112, "Title", "Montant");
            columns.AddAttribute(113, "ChildContent", (RenderFragment<PaymentTransactionDto>)(context => cell =>
            {
                cell.OpenComponent<FluentText>(114);
                cell.AddAttribute(115, "ChildContent", (RenderFragment)(text =>
                {
                    // N0 formats the amount with the current culture's group separators and no
                    // decimals, followed by the currency text.
                    text.AddContent(116, context.Amount.ToString("N0"));
                    text.AddContent(117, " ");
                    text.AddContent(118, context.Currency);
                }));
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<PaymentTransactionDto, string>>(120);
            // A PropertyColumn binds directly to the operator string, so it shows the value as-is
            // and can sort on it, unlike the template columns.
            columns.AddComponentParameter(121, "Property", (Expression<Func<PaymentTransactionDto, string>>)(p => p.MobileMoneyOperator));
            columns.AddComponentParameter(122, "Title", "Opérateur");
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<PaymentTransactionDto>>(124);
            columns.AddComponentParameter(125, "Title", "Période");
            columns.AddAttribute(126, "ChildContent", (RenderFragment<PaymentTransactionDto>)(context => cell =>
            {
                cell.OpenComponent<FluentText>(127);
                cell.AddAttribute(128, "ChildContent", (RenderFragment)(text =>
                {
                    // The period start omits the year and the end includes it, giving a compact
                    // range in a single cell.
                    text.AddContent(129, context.PeriodStart.ToLocalTime().ToString("dd/MM"));
                    text.AddContent(130, " — ");
                    text.AddContent(131, context.PeriodEnd.ToLocalTime().ToString("dd/MM/yyyy"));
                }));
                cell.CloseComponent();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            status = await Api.GetSubscriptionStatusAsync();
            // A null payments list falls back to an empty one, so the grid always receives a
            // non-null queryable.
            _paymentsQuery = (status?.Payments ?? new List<PaymentTransactionDto>()).AsQueryable();
        }
        catch { /* ignore — show empty state */ }
        finally { loading = false; }
    }

    private static string BackupAge(DateTime dt)
    {
        var utcNow = DateTime.UtcNow;
        // An Unspecified timestamp is taken as already UTC instead of being shifted; Local and Utc
        // values go through ToUniversalTime, so both sides of the subtraction are UTC.
        var thenUtc = dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();
        var span = utcNow - thenUtc;
        // A timestamp in the future gives a negative span, which is also under one minute and so
        // reads as "just now".
        if (span.TotalMinutes < 1) return "à l'instant";
        // The int casts truncate, so 59.9 minutes shows as 59 min.
        if (span.TotalMinutes < 60) return $"il y a {(int)span.TotalMinutes} min";
        // Between one and 24 hours the label counts whole hours: a span of 90 minutes has
        // TotalHours 1.5 and reads "il y a 1h"; 24 hours or more falls through to whole days.
        if (span.TotalHours < 24) return $"il y a {(int)span.TotalHours}h";
        return $"il y a {(int)span.TotalDays}j";
    }
}
