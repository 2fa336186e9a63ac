/*
 * Renders the first onboarding step, where the user picks between a local desktop offer and a
 * cloud desktop offer, and routes them onward. On initialization, a desktop that has not finished
 * onboarding is sent back to /onboarding. Otherwise public pricing is loaded and rendered right
 * away, before the account license is checked. The license result decides whether to show an
 * error, skip to the dashboard, or show the "trial already used" note. Both offer cards share the
 * same trial and pay callbacks, which lead to the trial page or to the purchase dialog and then
 * the success page.
 */
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages;

[Route("/onboarding/offers")]
public class OnboardingOffers : ComponentBase
{
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// Stays null until the license call succeeds, so the cards first render without a status and
    /// the trial-consumed note stays hidden.
    /// </summary>
    private AccountLicenseDto? _status;
    /// <summary>
    /// Null when the pricing call fails, in which case the comparison dialog falls back to
    /// LicensingConfig device limits.
    /// </summary>
    private PublicPricingDto? _pricing;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tun");

        builder.OpenComponent<ActivationRail>(2);
        builder.AddComponentParameter(3, "Step", 1);
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tun-body");
        builder.AddMarkupContent(7, "<h1>Choisissez votre offre</h1>");
        builder.AddMarkupContent(8, "<div class=\"tun-hint\">Essayez gratuitement 300 ventes, une seule fois par compte, ou achetez une licence.</div>");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "ofc-plans");

        // Both cards get the same two callbacks, and the string each card passes back is the offer
        // kind used for navigation.
        builder.OpenComponent<DesktopLiteOfferCard>(11);
        builder.AddComponentParameter(12, "Pricing", _pricing);
        builder.AddComponentParameter(13, "Status", _status);
        builder.AddComponentParameter(14, "OnPay", EventCallback.Factory.Create<string>(this, GoToPay));
        builder.AddComponentParameter(15, "OnTrial", EventCallback.Factory.Create<string>(this, GoToTrial));
        builder.CloseComponent();

        builder.OpenComponent<DesktopCloudOfferCard>(17);
        builder.AddComponentParameter(18, "Pricing", _pricing);
        builder.AddComponentParameter(19, "Status", _status);
        builder.AddComponentParameter(20, "OnPay", EventCallback.Factory.Create<string>(this, GoToPay));
        builder.AddComponentParameter(21, "OnTrial", EventCallback.Factory.Create<string>(this, GoToTrial));
        builder.CloseComponent();

        builder.CloseElement();

        // ShowTrialConsumedNote needs a loaded status, so this note cannot appear in the early
        // render made before the license check.
        if (ShowTrialConsumedNote())
        {
            builder.OpenComponent<FluentText>(22);
            builder.AddComponentParameter(23, "Size", TextSize.Size200);
            builder.AddComponentParameter(24, "Style", "color:var(--efa-2nd);margin-top:8px;");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
                content.AddContent(26, "Essai gratuit déjà utilisé sur ce compte — choisissez un abonnement ou un code d'activation.")));
            builder.CloseComponent();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "tun-links");
        builder.AddMarkupContent(29, "<span></span>");
        builder.OpenComponent<FluentLink>(30);
        builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCompareAsync));
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(content =>
            content.AddContent(33, "Comparer en détail")));
        builder.CloseComponent();
        builder.CloseElement();

        // _error is set only by OnInitializedAsync, either for a null license status or for an
        // exception during the license call.
        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenComponent<FluentMessageBar>(34);
            builder.AddComponentParameter(35, "Intent", MessageBarIntent.Error);
            builder.AddComponentParameter(36, "Style", "margin-top:8px;");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
                content.AddContent(38, _error)));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Page simple : 2 offres (Desktop Edition, puis Desktop Cloud) + approfondir.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (PlatformInfo.IsDesktop && !PlatformInfo.IsOnboarded)
        {
            Nav.NavigateTo("/onboarding", forceLoad: false, replace: false);
            return;
        }

        // A pricing failure is swallowed on purpose, so the page still renders with _pricing null
        // and the license check still runs.
        try
        {
            _pricing = await Api.GetPublicPricingAsync();
        }
        catch
        {
        }

        // Forces a render with the pricing alone, so the cards show prices while the license
        // request is still pending.
        await InvokeAsync(StateHasChanged);

        try
        {
            var (status, statusError, _) = await Api.GetDesktopLicenseAsync();
            _status = status;
            // A null status means the license could not be read, and the API's own message is
            // shown when it gives one.
            if (_status is null)
            {
                _error = statusError ?? "Impossible de vérifier la licence.";
                return;
            }

            // Redirects only after a status was read, so an already activated desktop skips the
            // offer choice.
            if (PlatformInfo.IsDesktopActivated)
            {
                Nav.NavigateTo("/dashboard", forceLoad: false, replace: false);
            }
        }
        catch
        {
            _error = "Connexion impossible. Vérifiez votre connexion Internet.";
        }
    }

    private void GoToTrial(string kind)
    {
        Nav.NavigateTo($"/onboarding/trial?kind={Uri.EscapeDataString(kind)}", forceLoad: false, replace: false);
    }

    private async Task GoToPay(string kind)
    {
        // The dialog gets no parameters, and the page moves on only when it is confirmed and
        // returns an AccountLicenseDto.
        var result = await Dialog.ShowDialogAsync<BuyDialog>(options => { });
        if (result.Cancelled) return;
        if (result.GetValue<AccountLicenseDto>() is null) return;
        Nav.NavigateTo("/onboarding/success?mode=purchase", forceLoad: false, replace: false);
    }

    private async Task OpenCompareAsync()
    {
        await Dialog.ShowDialogAsync<CompareOffersDialog>(options =>
        {
            options.Parameters.Add("LitePrice", DesktopOfferPricing.PriceLine(_pricing, "DesktopLocal"));
            options.Parameters.Add("CloudPrice", DesktopOfferPricing.PriceLine(_pricing, "DesktopCloud")
                + " ou " + DesktopOfferPricing.PriceLine(_pricing, "DesktopCloudYearly"));
            // A missing pricing object or a zero or negative LanMaxDevices falls back to the
            // config limit, e.g. LanMaxDevices 0 gives "Jusqu'à " plus DesktopMaxDevices.
            options.Parameters.Add("LiteDevices", "Jusqu'à " + (_pricing?.LanMaxDevices is > 0 ? _pricing.LanMaxDevices : LicensingConfig.DesktopMaxDevices));
            options.Parameters.Add("CloudDevices", "Jusqu'à " + (_pricing?.MaxDevices is > 0 ? _pricing.MaxDevices : LicensingConfig.DesktopMaxDevices));
        });
    }

    /// <summary>
    /// True only for an expired or grace status where no trial can be started, neither cloud trial
    /// can be switched to, and the owner is not local-only.
    /// </summary>
    private bool ShowTrialConsumedNote()
    {
        var s = _status;
        return s is not null
            && !DesktopTrialUi.CanStartTrial(s)
            && !DesktopTrialUi.CanSwitchTrial(s, "DesktopCloud")
            && !DesktopTrialUi.CanSwitchTrial(s, "DesktopCloudYearly")
            && !DesktopTrialUi.IsLocalOnlyOwner(s)
            && s.Status is "expired" or "grace";
    }
}
