/*
 * Builds the DesktopCloud subscription offer card as a hand-written render tree. The card has a
 * header visual, a monthly/yearly period toggle, the price with an optional yearly savings line,
 * the feature rows, and the buy and trial buttons. The only mutable state is _yearly, which is
 * seeded from StartYearly at first initialization and flipped by the toggle buttons. Each toggle
 * click re-renders the card, so PayKind, the price text, the active button class and the savings
 * line all follow it. Price and badge text come from DesktopOfferPricing, trial visibility and
 * label come from DesktopTrialUi, and the parent gets the chosen kind through OnPay or OnTrial.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Components;

public class DesktopCloudOfferCard : ComponentBase
{
    /// <summary>
    /// Selected billing period, where true means yearly; PayKind and the toggle and savings
    /// branches read it on every render.
    /// </summary>
    private bool _yearly;

    [Parameter] public PublicPricingDto? Pricing { get; set; }
    [Parameter] public AccountLicenseDto? Status { get; set; }
    /// <summary>
    /// Read only once in OnInitialized, so a later change from the parent does not move the toggle.
    /// </summary>
    [Parameter] public bool StartYearly { get; set; }
    [Parameter] public EventCallback<string> OnPay { get; set; }
    [Parameter] public EventCallback<string> OnTrial { get; set; }

    protected override void OnInitialized()
    {
        _yearly = StartYearly;
    }

    /// <summary>
    /// One kind string feeds both the price lookup and the OnPay callback, so the price shown and
    /// the kind paid for match: yearly gives DesktopCloudYearly, monthly gives DesktopCloud.
    /// </summary>
    private string PayKind => _yearly ? "DesktopCloudYearly" : "DesktopCloud";

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the renderer can diff successive
    /// renders; conditional blocks keep their numbers whether shown or not, and any added element
    /// needs an unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ofc");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ofc-vis cloud");
        builder.AddMarkupContent(4, "<span class=\"ofc-chip\"></span>");
        builder.AddMarkupContent(5, "<div><div class=\"ofc-nm gold\">DesktopCloud</div><div class=\"ofc-sb\">Abonnement avec sauvegarde</div></div>");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "ofc-pi");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ofc-pic");
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Desktop>>(10);
        builder.AddComponentParameter(11, "Value", new Icons.Regular.Size16.Desktop());
        builder.AddComponentParameter(12, "Color", Color.Warning);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "ofc-pic border-gold");
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Cloud>>(15);
        builder.AddComponentParameter(16, "Value", new Icons.Regular.Size16.Cloud());
        builder.AddComponentParameter(17, "Style", "color:var(--efa-gold);");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "ofc-toggle");
        builder.AddAttribute(20, "role", "group");
        builder.AddAttribute(21, "aria-label", "Période");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", !_yearly ? "on" : "");
        // Handlers created with this as receiver re-render the component after the click, which
        // updates the on class, the price and the savings line.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _yearly = false; }));
        builder.AddContent(25, "Mensuel");
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", _yearly ? "on" : "");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _yearly = true; }));
        builder.AddMarkupContent(30, "Annuel ");
        // The badge sits inside the Annuel button, shows in both periods, and appears only when
        // DesktopOfferPricing returns non-null text.
        var badge = DesktopOfferPricing.YearlyDiscountBadge(Pricing);
        if (badge != null)
        {
            builder.OpenElement(31, "b");
            builder.AddAttribute(32, "class", "ofc-promo");
            builder.AddContent(33, badge);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "ofc-price");
        builder.AddContent(37, DesktopOfferPricing.PriceLine(Pricing, PayKind));
        builder.CloseElement();
        // Savings text is requested only in yearly mode.
        var savings = _yearly ? DesktopOfferPricing.YearlySavingsLine(Pricing) : null;
        if (savings != null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "ofc-sub");
            builder.AddContent(40, savings);
            builder.CloseElement();
        }
        else
        {
            // Monthly mode, or yearly with no savings text, still emits an empty sub-line so the
            // price block has the same structure either way.
            builder.AddMarkupContent(41, "<div class=\"ofc-sub\">&nbsp;</div>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(42, "<div class=\"ofc-feat dim\">Tout DesktopLite inclus</div>");
        builder.AddMarkupContent(43, "<div class=\"ofc-sec\">En plus</div>");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "ofc-feat");
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.CloudLink>>(46);
        builder.AddComponentParameter(47, "Value", new Icons.Regular.Size16.CloudLink());
        builder.CloseComponent();
        builder.AddContent(48, "Sauvegarde et restauration cloud");
        builder.CloseElement();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "ofc-feat");
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Globe>>(51);
        builder.AddComponentParameter(52, "Value", new Icons.Regular.Size16.Globe());
        builder.CloseComponent();
        builder.AddContent(53, "Portail Web");
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "ofc-btns");
        builder.OpenComponent<FluentButton>(56);
        builder.AddComponentParameter(57, "Appearance", ButtonAppearance.Primary);
        // PayKind is evaluated at click time, so the kind sent reflects the current toggle.
        builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPay.InvokeAsync(PayKind)));
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(content => content.AddContent(60, "Acheter")));
        builder.CloseComponent();
        // Trial visibility, state, label and callback all use the base DesktopCloud kind, whatever
        // period is selected.
        if (DesktopTrialUi.ShowTrialButton(Status, "DesktopCloud"))
        {
            builder.OpenComponent<FluentButton>(61);
            builder.AddComponentParameter(62, "Appearance", ButtonAppearance.Outline);
            builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTrial.InvokeAsync("DesktopCloud")));
            // While DesktopTrialUi reports the trial as current, the button stays visible but
            // disabled.
            builder.AddComponentParameter(64, "Disabled", DesktopTrialUi.IsTrialCurrent(Status, "DesktopCloud"));
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(content => content.AddContent(66, DesktopTrialUi.TrialButtonLabel(Status, "DesktopCloud"))));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
