/*
 * Renders the trial onboarding page as a hand-built render tree: a step rail, a four-step timeline
 * of how the trial runs, an optional error bar, and a call-to-action area whose buttons depend on
 * the account's desktop license. On initialization, a missing or unrecognised "kind" query value
 * sends the user to the offers page; otherwise the current license is loaded. Three computed flags
 * derived from that load choose between continue, start or switch, and offers only. Clicking start
 * re-reads the license, switches an existing trial of another kind or starts a new one, then
 * navigates to the success page or shows an error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using RegularIcons = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Services;

namespace dorsaZo.Web.UI.Pages;

/// <summary>
/// Start the free 300-sales trial and explain how it works.
/// </summary>
[Route("/onboarding/trial")]
public class OnboardingTrial : ComponentBase
{
    /// <summary>
    /// Accepted values for the kind query parameter, matched case-sensitively by Contains; anything
    /// else makes OnInitializedAsync redirect to the offers page.
    /// </summary>
    private static readonly string[] TrialKinds = { "DesktopLocal", "DesktopCloud" };

    /// <summary>
    /// Bound from the "kind" query string and null when the parameter is absent, which also
    /// triggers the redirect.
    /// </summary>
    [SupplyParameterFromQuery(Name = "kind")] private string? Kind { get; set; }

    [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    private bool _busy;
    private string? _error;
    private AccountLicenseDto? _license;
    /// <summary>
    /// Set only after the license call returns; if that call throws it stays false, and
    /// CanStartOrSwitch then stays true so the start button is still offered.
    /// </summary>
    private bool _statusLoaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site so the diff matches frames across
        // renders; the conditional blocks keep their numbers even when skipped.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tun");

        builder.OpenComponent<ActivationRail>(2);
        builder.AddComponentParameter(3, "Step", 2);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tun-body");
        builder.AddMarkupContent(6, "<h1>Comment fonctionne votre essai</h1>");
        builder.AddMarkupContent(7, "<div class=\"tun-hint\">300 ventes gratuites, sans paiement, une seule fois par compte.</div>");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "tln");
        RenderStep<RegularIcons.Size20.Play>(builder, 10,
            "Démarrez l'essai", "300 ventes offertes, sans paiement.", future: false);
        RenderStep<RegularIcons.Size20.LockOpen>(builder, 11,
            "Aujourd'hui : tout est ouvert", "Vendez, liez vos téléphones, suivez votre stock.", future: false);
        RenderStep<RegularIcons.Size20.Alert>(builder, 12,
            "À 240 ventes : rappel", "Nous vous prévenons qu'il reste 60 ventes.", future: true);
        RenderStep<RegularIcons.Size20.Flag>(builder, 13,
            "À 300 ventes : fin de l'essai", "Choisissez une offre. Vos données sont conservées.", future: true);
        builder.CloseElement();

        builder.AddMarkupContent(14, "<div style=\"flex:1;\"></div>");

        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenComponent<FluentMessageBar>(15);
            builder.AddComponentParameter(16, "Intent", MessageBarIntent.Error);
            builder.AddComponentParameter(17, "Style", "margin-bottom:8px;");
            // The error goes in through AddContent, so it is rendered as encoded text, unlike the
            // fixed labels added as raw markup.
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(content => content.AddContent(0, _error)));
            builder.CloseComponent();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "tun-cta");
        // Exactly one of three branches renders; IsTrialCurrent is tested first, so a running
        // trial of this kind shows Continue even if a switch would also be allowed.
        if (IsTrialCurrent)
        {
            RenderPrimaryButton(builder, 21, "tun-primary", "Continuer",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/dashboard", replace: false)),
                loading: null);
            RenderOffersLink(builder, 22);
        }
        else if (CanStartOrSwitch)
        {
            // _busy feeds the Loading parameter so the button shows progress while StartTrialAsync
            // runs.
            RenderPrimaryButton(builder, 23, "tun-primary fluent-button-loading", "Démarrer l'essai",
                EventCallback.Factory.Create<MouseEventArgs>(this, StartTrialAsync),
                loading: _busy);
            RenderOffersLink(builder, 24);
        }
        else
        {
            RenderPrimaryButton(builder, 25, "tun-primary", "Voir les offres",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/onboarding/offers", replace: false)),
                loading: null);
        }
        builder.CloseElement();

        if (IsTrialConsumed)
        {
            builder.OpenComponent<FluentText>(26);
            builder.AddComponentParameter(27, "Size", TextSize.Size200);
            builder.AddComponentParameter(28, "Style", "color:var(--efa-2nd);text-align:center;margin-top:8px;");
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(0, "Essai gratuit déjà utilisé sur ce compte — choisissez une offre.")));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each timeline node is wrapped in a region so its inner sequence numbers restart at 0
    /// independently of the caller's; future steps get the extra "fut" class. Title and text are
    /// inserted as markup without encoding.
    /// </summary>
    private static void RenderStep<TIcon>(RenderTreeBuilder builder, int sequence, string title, string text, bool future)
        where TIcon : Icon, new()
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", future ? "tln-n fut" : "tln-n");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "tln-c");
        builder.OpenComponent<FluentIcon<TIcon>>(4);
        builder.AddComponentParameter(5, "Value", new TIcon());
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(6, $"<b>{title}</b>");
        builder.AddMarkupContent(7, $"<span>{text}</span>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null loading value omits the Loading parameter entirely instead of passing false, so only
    /// the start button controls it.
    /// </summary>
    private static void RenderPrimaryButton(RenderTreeBuilder builder, int sequence, string cssClass, string label,
        EventCallback<MouseEventArgs> onClick, bool? loading)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "OnClick", onClick);
        if (loading.HasValue)
            builder.AddComponentParameter(4, "Loading", loading.Value);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderOffersLink(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentLink>(0);
        builder.AddComponentParameter(1, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/onboarding/offers", replace: false)));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Voir les offres")));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Runs before any API call; after the redirect the return leaves _license null and
        // _statusLoaded false.
        if (Kind is null || !TrialKinds.Contains(Kind))
        {
            Nav.NavigateTo("/onboarding/offers", replace: false);
            return;
        }

        // Any failure is swallowed, leaving _statusLoaded false, so the page falls back to
        // offering the start button rather than showing an error.
        try
        {
            var r = await Api.GetDesktopLicenseAsync();
            _license = r.Item1;
            _statusLoaded = true;
        }
        catch { }
    }

    private bool IsTrialCurrent =>
        _statusLoaded && DesktopTrialUi.IsTrialCurrent(_license, Kind);

    /// <summary>
    /// While the status is unknown the start path is shown; once loaded, it needs either permission
    /// to start a fresh trial or permission to switch to this kind.
    /// </summary>
    private bool CanStartOrSwitch =>
        !_statusLoaded
        || DesktopTrialUi.CanStartTrial(_license)
        || DesktopTrialUi.CanSwitchTrial(_license, Kind);

    /// <summary>
    /// True when the license loaded but neither continuing nor starting applies, e.g. loaded, not
    /// current, start and switch both refused; the note then appears under the offers-only button.
    /// </summary>
    private bool IsTrialConsumed =>
        _statusLoaded && !IsTrialCurrent && !CanStartOrSwitch;

    private async Task StartTrialAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // Re-reads the license at click time instead of reusing _license, so the
            // switch-or-start choice follows the latest server state.
            var (prev, _, _) = await Api.GetDesktopLicenseAsync();
            AccountLicenseDto? after;
            string? code;
            // An active trial (status "trial") of a different kind is switched; anything else,
            // including no license at all, goes through start.
            if (prev is { Status: "trial" } && Kind != prev.LicenseKind)
                (after, code, _) = await Api.SwitchDesktopTrialAsync(Kind);
            else
                (after, code, _) = await Api.StartDesktopTrialAsync(Kind);

            // A null license from either call means failure; the returned code, if any, is shown
            // as it is, otherwise a generic message.
            if (after is null)
            {
                _error = code ?? "Impossible de démarrer l'essai. Vérifiez votre connexion.";
                _busy = false;
                return;
            }

            // Kind is non-null here because initialization redirected otherwise; it is escaped for
            // use in the query string.
            Nav.NavigateTo($"/onboarding/success?mode=trial&kind={Uri.EscapeDataString(Kind!)}",
                replace: false);
        }
        catch
        {
            _error = "Connexion au serveur impossible. Vérifiez votre connexion Internet.";
        }
        finally
        {
            // Runs on every path, including the early return above and after navigation, so the
            // button never stays in its loading state.
            _busy = false;
        }
    }
}
