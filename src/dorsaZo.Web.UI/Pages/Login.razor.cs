/*
 * Renders the sign-in page as a hand-built render tree: a centred card with an identifier field, a
 * PIN field, an error bar, a submit button and, outside the desktop shell, a link back to the
 * landing page. Initialisation shows an expiry notice when the query asks for it and skips the
 * form if a token is already stored. Submitting hashes the PIN, sends it with the trimmed
 * identifier, then routes by platform. On the web, accounts whose desktop licence has the base
 * kind DesktopLocal are signed out again. The fields phone, pin, errorMsg and loading are written
 * by the handlers and read on every render.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages;

[Route("/login")]
public class Login : ComponentBase
{
    /// <summary>"1" quand on arrive d'une session expirée : message explicite.</summary>
    [SupplyParameterFromQuery(Name = "expired")]
    private string? Expired { get; set; }

    /// <summary>
    /// Services filled in by the component's dependency injection before OnInitializedAsync runs;
    /// the default! only silences the null warning.
    /// </summary>
    [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private TokenService TokenService { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// Form state bound two-way to the inputs; errorMsg non-empty makes the error bar appear, and
    /// loading drives the button's busy state.
    /// </summary>
    private string phone = "";
    private string pin = "";
    private string errorMsg = "";
    private bool loading;

    /// <summary>
    /// Sequence numbers are literal constants so the diff can match frames across renders; each
    /// nested RenderFragment has its own numbering, which is why the helpers restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;align-items:center;justify-content:center;min-height:100vh;background:var(--colorBrandBackground);");
        builder.OpenComponent<FluentCard>(2);
        builder.AddComponentParameter(3, "Width", "340px");
        builder.AddComponentParameter(4, "Padding", "pa-4 ");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
        builder.OpenComponent<dorsaZo.Web.UI.Components.DownloadSection>(6);
        builder.AddComponentParameter(7, "Appearance", ButtonAppearance.Default);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "6px");
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildForm);
        builder.CloseComponent();
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<img src=\"_content/dorsaZo.Web.UI/img/logo.svg\" alt=\"dorsaZo\" style=\"height:32px;\">");

        builder.OpenComponent<FluentText>(1);
        builder.AddComponentParameter(2, "Size", TextSize.Size600);
        builder.AddComponentParameter(3, "Weight", TextWeight.Bold);
        builder.AddComponentParameter(4, "Style", "margin-top:0.25rem;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "dorsaZo")));
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(6);
        builder.AddComponentParameter(7, "Size", TextSize.Size200);
        builder.AddComponentParameter(8, "Color", Color.Neutral);
        builder.AddComponentParameter(9, "Style", "margin-bottom:0.75rem;");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Portail de gestion")));
        builder.CloseComponent();

        builder.OpenComponent<FluentTextInput>(11);
        builder.AddComponentParameter(12, "Label", "Numéro ou identifiant");
        builder.AddComponentParameter(13, "Placeholder", "034 12 345 67 ou identifiant");
        builder.AddComponentParameter(14, "InputMode", TextInputMode.Text);
        builder.AddComponentParameter(15, "Width", "100%");
        builder.AddComponentParameter(16, "Value", phone);
        // ValueChanged writes back into the field, and ValueExpression names that field, which
        // together do what @bind-Value would do in markup.
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => phone = value));
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => phone));
        builder.AddAttribute(19, "StartTemplate", AccentIcon<Icons.Regular.Size16.Call>());
        builder.CloseComponent();

        builder.OpenComponent<FluentTextInput>(20);
        builder.AddComponentParameter(21, "Label", "Code PIN");
        builder.AddComponentParameter(22, "TextInputType", TextInputType.Password);
        builder.AddComponentParameter(23, "Placeholder", "••••••••••");
        // The PIN field accepts at most 10 characters; the identifier field has no such limit.
        builder.AddComponentParameter(24, "MaxLength", 10);
        builder.AddComponentParameter(25, "Width", "100%");
        builder.AddComponentParameter(26, "Value", pin);
        builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => pin = value));
        builder.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => pin));
        builder.AddAttribute(29, "StartTemplate", AccentIcon<Icons.Regular.Size16.LockClosedKey>());
        builder.CloseComponent();

        // The message bar exists only while errorMsg holds text, so clearing it at the start of
        // LoginAsync removes the old error on the next render.
        if (!string.IsNullOrEmpty(errorMsg))
        {
            builder.OpenComponent<FluentMessageBar>(30);
            builder.AddComponentParameter(31, "Intent", MessageBarIntent.Error);
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(0, errorMsg)));
            builder.CloseComponent();
        }

        builder.OpenComponent<FluentButton>(33);
        builder.AddComponentParameter(34, "Appearance", ButtonAppearance.Primary);
        // Because the callback's receiver is this component, it re-renders once the handler first
        // awaits and again when it finishes, so setting loading before the first await shows the
        // spinner.
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoginAsync));
        builder.AddComponentParameter(36, "Loading", loading);
        builder.AddComponentParameter(37, "Width", "100%");
        builder.AddComponentParameter(38, "Style", "margin-top:0.5rem;");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Se connecter")));
        builder.CloseComponent();

        // The landing link appears only outside the desktop shell.
        if (!PlatformInfo.IsDesktop)
        {
            builder.OpenComponent<FluentLink>(40);
            builder.AddComponentParameter(41, "Href", "/landing");
            builder.AddComponentParameter(42, "Style", "margin-top:0.75rem;");
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Retour à la page d'accueil")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds a new icon instance each time the fragment renders, coloured with the accent colour;
    /// TIcon needs a parameterless constructor for that.
    /// </summary>
    private static RenderFragment AccentIcon<TIcon>() where TIcon : Icon, new() => builder =>
    {
        builder.OpenComponent<FluentIcon<TIcon>>(0);
        builder.AddComponentParameter(1, "Value", new TIcon());
        builder.AddComponentParameter(2, "Color", Color.Accent);
        builder.CloseComponent();
    };

    protected override async Task OnInitializedAsync()
    {
        // Only the exact string "1" triggers the notice; any other value or a missing parameter
        // leaves errorMsg empty.
        if (Expired == "1") errorMsg = "Votre session a expiré. Reconnectez-vous.";
        // Déjà connecté → direct au dashboard.
        if (!string.IsNullOrEmpty(await TokenService.GetAsync()))
            Nav.NavigateTo("/dashboard", forceLoad: false, replace: false);
    }

    /// <summary>
    /// Runs on each button click; the error text and loading flag it sets are picked up by the
    /// re-renders the event callback triggers.
    /// </summary>
    private async Task LoginAsync()
    {
        loading = true; errorMsg = "";
        try
        {
            // Only a Base64 SHA-256 digest of the PIN's UTF-8 bytes is sent, never the PIN itself;
            // any PIN, even empty, gives a 32-byte digest, which is 44 Base64 characters.
            var pinHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(pin)));
            // Surrounding spaces are trimmed from the identifier, but the PIN is hashed exactly as
            // typed.
            var (result, err) = await Api.LoginAsync(new LoginRequest { Phone = phone.Trim(), PinHash = pinHash });

            // A null result means the sign-in failed; the server's own message is shown when one
            // came back, otherwise a generic one.
            if (result is null) errorMsg = err ?? "Identifiant ou PIN incorrect.";
            else
            {
                // Le portail est Web = plateforme WEB. Un compte DesktopLite n'y a pas accès.
                if (!PlatformInfo.IsDesktop)
                {
                    // If no licence comes back, the check below fails and the user still goes to
                    // the dashboard.
                    var (license, _, _) = await Api.GetDesktopLicenseAsync();
                    // A missing licence kind is passed as an empty string so BaseKind never
                    // receives null.
                    if (license is not null && LicenseProducts.BaseKind(license.LicenseKind ?? "") == "DesktopLocal")
                    {
                        // Removing the token just received keeps the account signed out, so a
                        // later visit to this page does not redirect to the dashboard.
                        await TokenService.ClearAsync();
                        errorMsg = "Ce portail est réservé aux comptes MobileCloud ou DesktopCloud. Un compte DesktopLite n'a pas accès à la gestion en ligne.";
                    }
                    else Nav.NavigateTo("/dashboard", forceLoad: false, replace: false);
                }
                else
                    Nav.NavigateTo(PlatformInfo.IsDesktop && !PlatformInfo.IsDesktopActivated
                                      ? "/activate" : "/dashboard", forceLoad: false, replace: false);
            }
        }
        catch { errorMsg = "Erreur de connexion au serveur."; }

        // Reached after success, refusal or any exception, because the bare catch swallows every
        // failure.
        loading = false;
    }
}
