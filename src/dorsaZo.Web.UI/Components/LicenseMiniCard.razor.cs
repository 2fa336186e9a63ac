/*
 * Renders a compact, clickable license summary as a button. It shows the plan name, a status
 * badge, an optional usage bar and the main text, and navigates to /license when clicked. Like the
 * large card, it rebuilds its LicenseCardModel from Status on each parameter set. Unlike the large
 * card, it passes no pricing to LicenseCardModelBuilder.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace dorsaZo.Web.UI.Components;

public class LicenseMiniCard : ComponentBase
{
    [Parameter] public SubscriptionStatusDto? Status { get; set; }
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Starts as an empty model so the first render never sees null.
    /// </summary>
    private LicenseCardModel Model { get; set; } = new();

    protected override void OnParametersSet()
    {
        // Pricing is passed as null here, so the model is built only from whatever the builder
        // does without prices.
        Model = LicenseCardModelBuilder.Build(Status, null);
    }

    private void GoToLicense()
    {
        Nav.NavigateTo("/license");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "license-mini lm-" + Model.OfferClass);
        // Because the callback is created with this component as receiver, the component
        // re-renders after GoToLicense runs. The mouse event arguments are ignored.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLicense));
        builder.AddAttribute(3, "title", "Voir ma licence");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "lm-r1");
        builder.AddMarkupContent(6, "<span class=\"lm-chip\"></span>\r\n        ");
        builder.OpenElement(7, "span");
        // GoldName only toggles a CSS class here, instead of choosing between two text components
        // as in the large card.
        builder.AddAttribute(8, "class", "lm-name " + (Model.GoldName ? "gold" : ""));
        builder.AddContent(9, Model.PlanName);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "lm-badge " + Model.BadgeClass);
        builder.AddContent(13, Model.BadgeText);
        builder.CloseElement();
        builder.CloseElement();

        // Same bar logic as the large card, with BarPct setting the inner width and LowRemaining
        // adding "low". RightText is not shown in this compact form.
        if (Model.ShowBar)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "lm-bar " + (Model.LowRemaining ? "low" : ""));
            builder.OpenElement(16, "i");
            builder.AddAttribute(17, "style", "width:" + Model.BarPct.ToString() + "%");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "lm-text");
        builder.AddContent(20, Model.MainText);
        builder.CloseElement();

        builder.CloseElement();
    }
}
