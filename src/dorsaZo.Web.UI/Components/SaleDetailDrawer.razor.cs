/*
 * Renders the detail dialog for one sale by building the Fluent UI tree by hand. It shows a title
 * with the phone number and a payment-status badge, then a card with amounts, SIM and operation
 * info, time and SMS status, then the payment history. Sale data is read from a shared holder. The
 * component subscribes to the holder's Changed event on initialisation and unsubscribes on
 * Dispose, so updates to the holder re-render the open dialog. Every label, colour and amount is a
 * computed property read fresh on each render, with nothing cached. Both close buttons close the
 * cascaded dialog instance.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Payments;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using PhoneNumbers;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Implementing IDisposable makes the framework call Dispose when the component leaves the tree,
/// which detaches the handler so the holder no longer references this component.
/// </summary>
public class SaleDetailDrawer : ComponentBase, IDisposable
{
    // Formatage national du téléphone : pas de E.164 à l'affichage.
    private static readonly PhoneNumberUtil PhoneUtil = PhoneNumberUtil.GetInstance();

    private const string SecondaryIconStyle = "color:var(--colorNeutralForeground2);";

    /// <summary>
    /// Cascaded by the dialog host; CloseAsync dereferences it, so the component must be rendered
    /// inside a dialog.
    /// </summary>
    [CascadingParameter] public IDialogInstance Dialog { get; set; } = default!;
    /// <summary>
    /// The holder may still have a null Detail when the dialog opens; all reads go through Detail
    /// so every display value has a fallback.
    /// </summary>
    [Parameter] public SaleDetailViewHolder Holder { get; set; } = null!;

    /// <summary>
    /// Null when either the holder or its detail is null; derived properties then fall back to
    /// empty text, zero amounts and the default status cases.
    /// </summary>
    private SaleDetailDto? Detail => Holder?.Detail;

    protected override void OnInitialized()
    {
        // OnInitialized runs once, so a holder supplied only after initialisation is never
        // subscribed.
        if (Holder != null) Holder.Changed += OnHolderChanged;
    }

    public void Dispose()
    {
        if (Holder != null) Holder.Changed -= OnHolderChanged;
    }

    /// <summary>
    /// Re-renders only once detail data exists, skipping change notifications that would still
    /// leave the dialog empty.
    /// </summary>
    private void OnHolderChanged()
    {
        if (Holder?.Detail != null)
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Fills the dialog body's three templates from separate methods; the sequence numbers are
    /// fixed constants so the diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentDialogBody>(0);
        builder.AddAttribute(1, "TitleTemplate", (RenderFragment)RenderTitle);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(3, "ActionTemplate", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;align-items:center;justify-content:space-between;width:100%;gap:8px;");
        builder.OpenElement(2, "span");
        builder.AddContent(3, "Vente ");
        builder.AddContent(4, PhoneLabel);
        builder.CloseElement();
        builder.OpenComponent<FluentButton>(5);
        builder.AddComponentParameter(6, "Appearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(7, "IconOnly", true);
        builder.AddComponentParameter(8, "Title", "Fermer");
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        // The icon renders inside the button's own child builder, so its sequence restarts at 0.
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => RenderIcon(b, 0, new Icons.Regular.Size20.Dismiss())));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "12px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderBodyContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the badge, the sale card, the history heading, then either the empty-state block or
    /// the payment list; the early return means sequences 17 to 20 appear only when payments exist.
    /// </summary>
    private void RenderBodyContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.OpenComponent<FluentBadge>(1);
        builder.AddComponentParameter(2, "Appearance", BadgeAppearance.Filled);
        builder.AddComponentParameter(3, "Color", StatusColor);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, PaymentStatusLabel)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "border:1px solid var(--colorNeutralStroke1);border-radius:8px;padding:12px;width:100%;");
        builder.OpenComponent<FluentStack>(7);
        builder.AddComponentParameter(8, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(9, "VerticalGap", "6px");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderSaleCard);
        builder.CloseComponent();
        builder.CloseElement();

        RenderText(builder, 11, "Historique des paiements",
            weight: TextWeight.Semibold, size: TextSize.Size200,
            style: "text-transform:uppercase;letter-spacing:1px;");

        // Zero covers a missing detail as well as a sale without payments, because Payments falls
        // back to an empty list.
        if (Payments.Count == 0)
        {
            builder.OpenComponent<FluentStack>(12);
            builder.AddComponentParameter(13, "Orientation", Orientation.Vertical);
            builder.AddComponentParameter(14, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(15, "Style", "padding:24px;display:flex;align-items:center;gap:8px;");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(b =>
            {
                RenderIcon(b, 0, new Icons.Regular.Size24.Box(), SecondaryIconStyle);
                RenderText(b, 1, "Aucun paiement enregistré.", weight: TextWeight.Semibold);
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<FluentStack>(17);
        builder.AddComponentParameter(18, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(19, "VerticalGap", "4px");
        builder.AddAttribute(20, "ChildContent", (RenderFragment)RenderPayments);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each row is wrapped in its own region by RenderRow, so the lambdas can number their children
    /// from 0 while the card uses 0 to 21 at its own level.
    /// </summary>
    private void RenderSaleCard(RenderTreeBuilder builder)
    {
        RenderRow(builder, 0, b =>
        {
            RenderIcon(b, 0, new Icons.Regular.Size16.Call(), SecondaryIconStyle);
            RenderText(b, 1, PhoneLabel, weight: TextWeight.Semibold);
        });

        RenderRow(builder, 1, b =>
        {
            RenderIcon(b, 0, new Icons.Regular.Size16.Person(), SecondaryIconStyle);
            RenderText(b, 1, Detail?.CustomerName ?? "—", color: Color.Neutral);
        });

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "background:var(--colorNeutralBackground2);border-radius:8px;padding:12px 12px 8px; width:100%;");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display:grid;grid-template-columns:auto 1fr;gap:2px 8px;");
        // Static label markup is inserted as raw HTML, and the amount cells stay ordinary elements
        // so their values are escaped.
        builder.AddMarkupContent(6, "<div style=\"text-align:right;color:var(--colorNeutralForeground2);\">Montant :</div>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "text-align:right;font-weight:600;");
        // N0 uses the current culture with group separators and no decimals; when Detail is null
        // the interpolated value is empty and only " Ar" shows.
        builder.AddContent(9, $"{Detail?.Amount:N0} Ar");
        builder.CloseElement();
        builder.AddMarkupContent(10, "<div style=\"text-align:right;color:var(--colorNeutralForeground2);\">Payé :</div>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "style", "text-align:right;font-weight:600;color:var(--colorNeutralForeground2);");
        builder.AddContent(13, PaidLabel);
        builder.CloseElement();
        builder.AddMarkupContent(14, "<div style=\"grid-column:1/-1;border-top:1px solid var(--colorNeutralStroke2);margin:2px 0 0;\"></div>");
        builder.AddMarkupContent(15, "<div style=\"text-align:right;color:var(--colorNeutralForeground2);\">Restant :</div>");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "style", "text-align:right;font-weight:600;color:" + RemainingColor + ";");
        // An overpaid sale gives a negative Remaining, which is shown as a negative figure in the
        // green colour because only values above zero are red.
        builder.AddContent(18, $"{Remaining:N0} Ar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        RenderRow(builder, 19, b =>
        {
            RenderIcon(b, 0, new Icons.Regular.Size16.Sim(), SecondaryIconStyle);
            RenderText(b, 1, SimLabel, size: TextSize.Size200, color: Color.Neutral);
        });

        RenderRow(builder, 20, b =>
        {
            RenderIcon(b, 0, new Icons.Regular.Size16.Clock(), SecondaryIconStyle);
            // With no Detail the whole chain is null and RenderText receives null; otherwise the
            // timestamp is converted to the process's local zone and the day abbreviation follows
            // the current culture.
            RenderText(b, 1, Detail?.CreatedAt.ToLocalTime().ToString("ddd dd/MM/yy HH:mm"), size: TextSize.Size200, color: Color.Neutral);
        });

        RenderRow(builder, 21, b =>
        {
            RenderIcon(b, 0, new Icons.Regular.Size16.Mail(), SecondaryIconStyle);
            RenderText(b, 1, "SMS " + StatusLabel, size: TextSize.Size200, color: DeliveryColor);
        });
    }

    /// <summary>
    /// Every payment reuses the same sequence numbers with no key, so the diff pairs entries by
    /// position; each lambda captures its own iteration's payment.
    /// </summary>
    private void RenderPayments(RenderTreeBuilder builder)
    {
        foreach (var p in Payments)
        {
            builder.OpenComponent<FluentStack>(0);
            builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
            builder.AddComponentParameter(2, "HorizontalGap", "8px");
            builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddComponentParameter(4, "Style", "background:var(--colorNeutralBackground1);border:1px solid var(--colorNeutralStroke1);border-radius:6px;padding:8px 12px;");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<FluentStack>(0);
                b.AddComponentParameter(1, "Orientation", Orientation.Vertical);
                b.AddComponentParameter(2, "VerticalGap", "0");
                b.AddAttribute(3, "ChildContent", (RenderFragment)(inner =>
                {
                    // A blank or whitespace note falls back to the generic label.
                    RenderText(inner, 0, string.IsNullOrWhiteSpace(p.Note) ? "Paiement" : p.Note);
                    RenderText(inner, 1, p.CreatedAt.ToLocalTime().ToString("ddd dd/MM/yy HH:mm"), size: TextSize.Size200, color: Color.Neutral);
                }));
                b.CloseComponent();
                // Sequence 4 follows the nested stack at 0; margin-left:auto pushes the amount to
                // the right edge of the row.
                RenderText(b, 4, $"{p.Amount:N0} Ar", weight: TextWeight.Semibold,
                    style: "margin-left:auto;color:var(--colorBrandForeground1);white-space:nowrap;");
            }));
            builder.CloseComponent();
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Fermer")));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region gives the content its own sequence space, so a caller only needs a sequence
    /// distinct among its siblings.
    /// </summary>
    private static void RenderRow(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "HorizontalGap", "6px");
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The style parameter is added only when given, leaving the icon's default colour otherwise.
    /// </summary>
    private static void RenderIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon, string? style = null)
        where TIcon : Icon, new()
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentIcon<TIcon>>(0);
        builder.AddComponentParameter(1, "Value", icon);
        if (style != null) builder.AddComponentParameter(2, "Style", style);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each optional parameter is emitted only when supplied; skipping a sequence number is allowed
    /// because numbers need only increase within the region.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, string? text,
        TextWeight? weight = null, TextSize? size = null, Color? color = null, string? style = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentText>(0);
        if (weight.HasValue) builder.AddComponentParameter(1, "Weight", weight);
        if (size.HasValue) builder.AddComponentParameter(2, "Size", size);
        if (color.HasValue) builder.AddComponentParameter(3, "Color", color);
        if (style != null) builder.AddComponentParameter(4, "Style", style);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shown both in the title and on the first card row.
    /// </summary>
    private string PhoneLabel => Detail != null ? FormatNational(Detail.PhoneNumber) : "";

    private decimal Paid     => Detail?.TotalPaid ?? 0;
    /// <summary>
    /// Total due comes from PaymentStatusCalculator using amount, fees and operation type, minus
    /// the total paid. For example, a total due of 10,200 with 5,000 paid leaves 5,200, shown in
    /// red.
    /// </summary>
    private decimal Remaining => PaymentStatusCalculator.TotalDue(Detail?.Amount ?? 0, Detail?.Fees ?? 0, Detail?.OperationType) - Paid;
    private string RemainingColor => Remaining > 0 ? "var(--colorPaletteRedForeground1);" : "var(--colorPaletteGreenForeground1);";
    /// <summary>
    /// A paid total of 3000 reads "- 3,000 Ar" in an en-US culture; zero or less shows a bare dash.
    /// </summary>
    private string PaidLabel => Paid > 0 ? $"- {Paid:N0} Ar" : "-";

    /// <summary>
    /// A new empty list is returned on every access when there is no data, so nothing is shared
    /// between renders.
    /// </summary>
    private List<PaymentDto> Payments => Detail?.Payments ?? [];

    /// <summary>
    /// The slot index is zero-based and shown plus one, so slot 1 with an operator, a service and a
    /// Deposit reads "SIM 2 · operator · service · Dépôt". With no parts but an operation type, the
    /// text starts with the separator.
    /// </summary>
    private string SimLabel
    {
        get
        {
            if (Detail is null) return "";
            var parts = new List<string>();
            if (Detail.SimSlotIndex.HasValue) parts.Add($"SIM {Detail.SimSlotIndex.Value + 1}");
            if (!string.IsNullOrWhiteSpace(Detail.OperatorName)) parts.Add(Detail.OperatorName);
            if (!string.IsNullOrWhiteSpace(Detail.ServiceName)) parts.Add(Detail.ServiceName);
            return string.Join(" · ", parts) + OperationSuffix;
        }
    }

    private string OperationSuffix =>
        !string.IsNullOrWhiteSpace(Detail?.OperationType) ? " · " + OperationLabel(Detail!.OperationType!) : "";

    /// <summary>
    /// Matching is case-sensitive; null and any other value show as pending.
    /// </summary>
    private string StatusLabel => Detail?.Status switch
    {
        "DELIVERED" => "Livré",
        "CANCELLED" => "Annulé",
        _           => "En attente"
    };

    /// <summary>
    /// Uses the same status cases as StatusLabel, so the colour and text always agree.
    /// </summary>
    private Color DeliveryColor => Detail?.Status switch
    {
        "DELIVERED" => Color.Success,
        "CANCELLED" => Color.Neutral,
        _           => Color.Warning
    };

    /// <summary>
    /// Only exact "PAID" and "PARTIAL" get their own labels; null or anything else reads as unpaid.
    /// </summary>
    private string PaymentStatusLabel => Detail?.PaymentStatus switch
    {
        "PAID"    => "Tout payé",
        "PARTIAL" => "Partiellement payé",
        _         => "Non payé"
    };

    /// <summary>
    /// Shares the cases with PaymentStatusLabel so the badge colour matches its text.
    /// </summary>
    private BadgeColor StatusColor => Detail?.PaymentStatus switch
    {
        "PAID"    => BadgeColor.Success,
        "PARTIAL" => BadgeColor.Warning,
        _         => BadgeColor.Danger
    };

    /// <summary>
    /// Unknown operation codes are shown as they are, untranslated.
    /// </summary>
    private static string OperationLabel(string op) => op switch
    {
        "Transfer"   => "Transfert",
        "Deposit"    => "Dépôt",
        "Withdrawal" => "Retrait",
        "Purchase"   => "Vente crédit",
        _            => op
    };

    /// <summary>
    /// Blank input is returned unchanged, including null. Numbers without an international prefix
    /// are parsed against region "MG" and reformatted in national style. Input that cannot be
    /// parsed is shown raw instead of throwing.
    /// </summary>
    private static string FormatNational(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return phone!;
        try
        {
            var parsed = PhoneUtil.Parse(phone, "MG");
            return PhoneUtil.Format(parsed, PhoneNumberFormat.NATIONAL);
        }
        catch (NumberParseException)
        {
            return phone;
        }
    }
    /// <summary>
    /// Closes without a result; wired to both the title button and the action button.
    /// </summary>
    private async Task CloseAsync() => await Dialog.CloseAsync();
}
