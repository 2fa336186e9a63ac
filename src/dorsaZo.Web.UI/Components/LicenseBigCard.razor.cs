/*
 * Displays a large license card for a subscription status. OnParametersSet turns Status and
 * Pricing into a LicenseCardModel through LicenseCardModelBuilder, and BuildRenderTree only reads
 * that model. Everything on screen therefore reflects the latest parameters. The markup has three
 * rows: a chip with a status badge, the plan name with its subtitle, then icons, an optional
 * progress bar and two text spans. CSS classes taken from the model select the styling.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using static Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16;
using Color = Microsoft.FluentUI.AspNetCore.Components.Color;

namespace dorsaZo.Web.UI.Components;

public class LicenseBigCard : ComponentBase
{
    [Parameter] public SubscriptionStatusDto? Status { get; set; }
    [Parameter] public LicenseCardPricing? Pricing { get; set; }

    /// <summary>
    /// Starts as an empty model so rendering never meets a null, then is replaced on each parameter
    /// set.
    /// </summary>
    private LicenseCardModel Model { get; set; } = new();

    protected override void OnParametersSet()
    {
        // Runs whenever parameters are set, before the render. When Pricing is null, a fixed
        // default LicenseCardPricing is passed in, whereas the mini card passes null to the
        // builder.
        Model = LicenseCardModelBuilder.Build(Status, Pricing ?? new LicenseCardPricing(150000m, 5000m, 50000m, 1000m, 10000m));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // OfferClass is appended to the "lbc-" prefix; an OfferClass of "x" yields the class "lbc
        // lbc-x".
        builder.AddAttribute(1, "class", "lbc lbc-" + Model.OfferClass);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "lbc-r1");
        builder.AddMarkupContent(4, "<span class=\"lbc-chip\"></span>\r\n        ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "lbc-badge " + Model.BadgeClass);
        builder.AddContent(7, Model.BadgeText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenElement(9, "div");
        // The two branches use separate sequence ranges (10–16 and 17–22). When GoldName flips,
        // the renderer sees a different component and replaces it rather than patching its
        // parameters. Gold uses a custom colour, the other branch the Lightweight colour.
        if (Model.GoldName)
        {
            builder.OpenComponent<FluentText>(10);
            builder.AddComponentParameter(11, "Size", TextSize.Size500);
            builder.AddComponentParameter(12, "Weight", TextWeight.Semibold);
            builder.AddComponentParameter(13, "Color", Color.Custom);
            builder.AddComponentParameter(14, "CustomColor", "#FFD86B");
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, Model.PlanName)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<FluentText>(17);
            builder.AddComponentParameter(18, "Size", TextSize.Size500);
            builder.AddComponentParameter(19, "Weight", TextWeight.Semibold);
            builder.AddComponentParameter(20, "Color", Color.Lightweight);
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddContent(22, Model.PlanName)));
            builder.CloseComponent();
        }
        builder.OpenComponent<FluentText>(23);
        builder.AddComponentParameter(24, "Size", TextSize.Size200);
        builder.AddComponentParameter(25, "Color", Color.Lightweight);
        builder.AddComponentParameter(26, "Style", "opacity:.9;display:block;");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, Model.PlanSubtitle)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n    ");

        builder.OpenElement(30, "div");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "lbc-pi");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "lbc-pic");
        builder.OpenComponent<FluentIcon<Desktop>>(35);
        builder.AddComponentParameter(36, "Value", new Desktop());
        builder.AddComponentParameter(37, "Color", Color.Lightweight);
        builder.CloseComponent();
        builder.CloseElement();
        // The cloud icon sits in the same lbc-pi span as the desktop icon and appears only when
        // CloudIcon is set. It is coloured through an inline style rather than a Color parameter.
        if (Model.CloudIcon)
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "lbc-pic gold");
            builder.OpenComponent<FluentIcon<Cloud>>(40);
            builder.AddComponentParameter(41, "Value", new Cloud());
            builder.AddComponentParameter(42, "Style", "color:#FFD86B;");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The bar is emitted only when ShowBar is set. LowRemaining adds the "low" class to the
        // outer span.
        if (Model.ShowBar)
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "lbc-bar " + (Model.LowRemaining ? "low" : ""));
            builder.OpenElement(45, "i");
            // BarPct becomes the inline width of the inner i element; a BarPct of 40 gives
            // "width:40%".
            builder.AddAttribute(46, "style", "width:" + Model.BarPct.ToString() + "%");
            builder.CloseElement();
            builder.CloseElement();
        }

        // MainText and RightText share one line, with RightText in a small element.
        builder.OpenElement(47, "span");
        builder.AddAttribute(48, "class", "lbc-tl");
        builder.OpenElement(49, "span");
        builder.AddContent(50, Model.MainText);
        builder.CloseElement();
        builder.OpenElement(51, "small");
        builder.AddContent(52, Model.RightText);
        builder.CloseElement();
        builder.CloseElement();
        // Closes the third row; the next CloseElement closes the root div opened with the offer
        // class.
        builder.CloseElement();

        builder.CloseElement();
    }
}
