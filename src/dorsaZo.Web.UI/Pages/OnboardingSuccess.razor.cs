/*
 * Shows the last onboarding step after a trial or a purchase: a confirmation heading, the current
 * subscription on a license card, and a button to the dashboard. The mode and kind come from the
 * query string, and any mode other than trial or purchase sends the user back to the offers page.
 * The subscription status is fetched once on initialization, and the card renders with a null
 * status if that call fails. A link back to the trial page is offered only after a trial that has
 * a known kind.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;
using Size24 = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size24;
using Color = Microsoft.FluentUI.AspNetCore.Components.Color;

namespace dorsaZo.Web.UI.Pages;

[Route("/onboarding/success")]
public class OnboardingSuccess : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// Set from the "mode" query value, and OnInitializedAsync accepts only "trial" or "purchase".
    /// </summary>
    [SupplyParameterFromQuery(Name = "mode")] private string? Mode { get; set; }
    /// <summary>
    /// Set from the "kind" query value and only used for the trial explainer link.
    /// </summary>
    [SupplyParameterFromQuery(Name = "kind")] private string? Kind { get; set; }

    private SubscriptionStatusDto? _status;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tun");

        builder.OpenComponent<ActivationRail>(2);
        builder.AddComponentParameter(3, "Step", 3);
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tun-body tun-ok");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "tun-okc");
        builder.OpenComponent<FluentIcon<Size24.Checkmark>>(9);
        builder.AddComponentParameter(10, "Value", new Size24.Checkmark());
        builder.AddComponentParameter(11, "Color", Color.Success);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "h1");
        // Any mode other than "purchase" shows the trial heading, matching Subtitle.
        builder.AddContent(14, Mode == "purchase" ? "Licence activée !" : "Essai activé !");
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "tun-hint");
        builder.AddContent(18, Subtitle());
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "style", "width:290px;max-width:100%;margin-top:12px;text-align:left;display: flex; justify-content: center;");
        builder.OpenComponent<LicenseBigCard>(22);
        // _status may still be null here, either before the fetch completes or after it fails.
        builder.AddComponentParameter(23, "Status", _status);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "margin-top:14px;");
        builder.OpenComponent<FluentButton>(27);
        builder.AddComponentParameter(28, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(29, "Style", "width:250px;");
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Nav.NavigateTo("/dashboard", forceLoad: false, replace: false)));
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(content =>
            content.AddContent(32, "Commencer")));
        builder.CloseComponent();
        builder.CloseElement();

        // Needs both trial mode and a non-empty kind, because the explainer URL is built from
        // Kind.
        if (Mode == "trial" && !string.IsNullOrEmpty(Kind))
        {
            builder.OpenComponent<FluentLink>(33);
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToTrialExplainer));
            builder.AddComponentParameter(35, "Style", "margin-top:8px;");
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(content =>
                content.AddContent(37, "Comment fonctionne l'essai ?")));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// écran de succès de onboarding :
    /// la licence complète + un bouton pour commencer, avec
    /// "Comment fonctionne l'essai ?" seulement si l'invité vient de démarrer un essai.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Guards against direct visits with a missing or unknown mode, and returns before any API
        // call.
        if (Mode is not ("trial" or "purchase"))
        {
            Nav.NavigateTo("/onboarding/offers", forceLoad: false, replace: false);
            return;
        }

        // A failed status fetch is ignored, so the success screen still shows with an empty
        // license card.
        try
        {
            _status = await Api.GetSubscriptionStatusAsync();
        }
        catch
        {
        }
    }

    private string Subtitle() => Mode == "purchase"
        ? "Votre offre est active sur ce poste."
        : "300 ventes offertes pour découvrir dorsaZo.";

    private void GoToTrialExplainer()
    {
        // Kind is escaped for the query string, and an empty string is used if it is null.
        Nav.NavigateTo($"/onboarding/trial?kind={Uri.EscapeDataString(Kind ?? "")}", forceLoad: false, replace: false);
    }
}
