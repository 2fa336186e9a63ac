/*
 * Builds the DesktopLite one-time purchase offer card: a header visual, a fixed payment-mode
 * label, the DesktopLocal price, four feature rows, and the buy and optional trial buttons. The
 * component holds no state of its own, so every render is computed from Pricing and Status alone.
 * Both callbacks send the fixed kind DesktopLocal to the parent. Most feature rows come from
 * AddFeature, while the linked-phone row is built inline because its text mixes in a number from
 * Pricing.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Components;

public class DesktopLiteOfferCard : ComponentBase
{
    [Parameter] public PublicPricingDto? Pricing { get; set; }
    [Parameter] public AccountLicenseDto? Status { get; set; }
    [Parameter] public EventCallback<string> OnPay { get; set; }
    [Parameter] public EventCallback<string> OnTrial { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ofc");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "ofc-vis lite");
        builder.AddMarkupContent(4, "<span class=\"ofc-chip\"></span>");
        builder.AddMarkupContent(5, "<div><div class=\"ofc-nm\">DesktopLite</div><div class=\"ofc-sb\">Paiement unique, à vie</div></div>");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "ofc-pi");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ofc-pic");
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Desktop>>(10);
        builder.AddComponentParameter(11, "Value", new Icons.Regular.Size16.Desktop());
        builder.AddComponentParameter(12, "Color", Color.Warning);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // A static payment label stands where a period toggle would be; aria-hidden keeps it out
        // of the accessibility tree.
        builder.AddMarkupContent(13, "<div class=\"ofc-static\" aria-hidden=\"true\"><span>Paiement unique</span></div>");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "ofc-price");
        builder.AddContent(16, DesktopOfferPricing.PriceLine(Pricing, "DesktopLocal"));
        builder.CloseElement();

        // Each AddFeature call uses five sequence numbers, from its start value up to start+4, so
        // the starts 17, 22 and 34 leave 27 to 33 free for the inline row below.
        AddFeature(builder, 17, "Ventes eTopUp & Mobile Money");
        AddFeature(builder, 22, "Fonctionne sans internet");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "ofc-feat");
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Checkmark>>(29);
        builder.AddComponentParameter(30, "Value", new Icons.Regular.Size16.Checkmark());
        builder.CloseComponent();
        builder.AddMarkupContent(31, "Jusqu'à ");
        // Falls back to 30 when Pricing or LanMaxDevices is null, or when LanMaxDevices is zero or
        // negative, since a null lanMax makes the comparison false; LanMaxDevices 5 shows 5, and 0
        // shows 30.
        var lanMax = Pricing?.LanMaxDevices;
        builder.AddContent(32, lanMax > 0 ? lanMax.Value : 30);
        builder.AddMarkupContent(33, " téléphones liés");
        builder.CloseElement();

        AddFeature(builder, 34, "Export, rapports, consolidation");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "ofc-btns");
        builder.OpenComponent<FluentButton>(41);
        builder.AddComponentParameter(42, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPay.InvokeAsync("DesktopLocal")));
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(content => content.AddContent(45, "Acheter")));
        builder.CloseComponent();
        // The trial button appears only when DesktopTrialUi allows it for DesktopLocal, and it is
        // disabled rather than hidden while that trial is current.
        if (DesktopTrialUi.ShowTrialButton(Status, "DesktopLocal"))
        {
            builder.OpenComponent<FluentButton>(46);
            builder.AddComponentParameter(47, "Appearance", ButtonAppearance.Outline);
            builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTrial.InvokeAsync("DesktopLocal")));
            builder.AddComponentParameter(49, "Disabled", DesktopTrialUi.IsTrialCurrent(Status, "DesktopLocal"));
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(content => content.AddContent(51, DesktopTrialUi.TrialButtonLabel(Status, "DesktopLocal"))));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one checkmark feature row; callers must pass a sequence start whose next four numbers
    /// are not used by any other call site in BuildRenderTree.
    /// </summary>
    private static void AddFeature(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "ofc-feat");
        builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Checkmark>>(sequence + 2);
        builder.AddComponentParameter(sequence + 3, "Value", new Icons.Regular.Size16.Checkmark());
        builder.CloseComponent();
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }
}
