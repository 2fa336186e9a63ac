/*
 * A Blazor page that links a desktop install that has already been onboarded to a cloud account
 * using a phone number and PIN. OnInitializedAsync picks the page state from platform info, reads
 * a takeover flag from the query string and prefills the phone number from the API.
 * BuildRenderTree then shows a spinner, an info bar or the form, depending on that state.
 * Submitting the form hashes the PIN, checks the credentials with LoginAsync, then calls
 * CloudLoginAsync. A lock conflict sets _takeover, so the next submit asks to replace the active
 * machine.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace dorsaZo.Web.UI.Pages;

[Route("/license/link")]
public class LicenseLink : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// The page stays in Loading, which renders a spinner, until OnInitializedAsync assigns one of
    /// the other states.
    /// </summary>
    private enum LinkState { Loading, NotDesktop, NotOnboarded, Form }

    private LinkState _state = LinkState.Loading;

    private string _phone = "";
    private string _pin = "";
    /// <summary>
    /// Set by the query value takeover=1 or by a lock conflict in LinkAsync. It switches the button
    /// label, shows the warning bar and is passed on to CloudLoginAsync.
    /// </summary>
    private bool _takeover;
    /// <summary>
    /// Drives the submit button's busy indicator while LinkAsync runs.
    /// </summary>
    private bool _loading;
    private string _errorMsg = "";
    private string _successMsg = "";

    /// <summary>
    /// Sequence numbers are fixed literals for each call site, which lets the renderer diff frames
    /// between renders. Only one switch branch emits content per render, and each branch uses its
    /// own numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "max-width:680px;margin:0 auto;");

        builder.OpenComponent<FluentText>(2);
        builder.AddComponentParameter(3, "Size", TextSize.Size400);
        builder.AddComponentParameter(4, "Weight", TextWeight.Bold);
        builder.AddComponentParameter(5, "Style", "display:block;margin-bottom:16px;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, "Se connecter au compte cloud")));
        builder.CloseComponent();

        switch (_state)
        {
            case LinkState.Loading:
                builder.OpenComponent<FluentSpinner>(8);
                builder.CloseComponent();
                break;

            case LinkState.NotDesktop:
                RenderMessageBar(builder, 9, MessageBarIntent.Info,
                    "La connexion au compte cloud se fait depuis votre poste Desktop.");
                break;

            case LinkState.NotOnboarded:
                RenderMessageBar(builder, 10, MessageBarIntent.Info, "Configurez d'abord ce poste.");
                builder.OpenComponent<FluentButton>(11);
                builder.AddComponentParameter(12, "Appearance", ButtonAppearance.Primary);
                builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToOnboarding));
                builder.AddComponentParameter(14, "Style", "margin-top:12px;width:100%;");
                builder.AddAttribute(15, "ChildContent", (RenderFragment)(b => b.AddContent(16, "Configurer ce poste")));
                builder.CloseComponent();
                break;

            case LinkState.Form:
                builder.OpenComponent<FluentCard>(17);
                builder.AddComponentParameter(18, "Padding", "pa-3 ");
                builder.AddAttribute(19, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<FluentStack>(20);
                    card.AddComponentParameter(21, "Orientation", Orientation.Vertical);
                    card.AddComponentParameter(22, "VerticalGap", "12px");
                    // The RenderForm method group becomes a RenderFragment, so the form builds
                    // inside the stack with its own sequence numbers starting at 0.
                    card.AddAttribute(23, "ChildContent", (RenderFragment)RenderForm);
                    card.CloseComponent();
                }));
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentText>(0);
        builder.AddComponentParameter(1, "Size", TextSize.Size200);
        builder.AddComponentParameter(2, "Color", Color.Neutral);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4,
            "La connexion automatique a échoué. Connectez-vous manuellement avec votre numéro et votre code PIN. " +
            "Aucune restauration n'est effectuée.")));
        builder.CloseComponent();

        builder.OpenComponent<FluentTextInput>(5);
        builder.AddComponentParameter(6, "Label", "Numéro de téléphone");
        builder.AddComponentParameter(7, "Placeholder", "034 00 000 00");
        builder.AddComponentParameter(8, "Width", "100%");
        builder.AddComponentParameter(9, "Value", _phone);
        // ValueChanged writes the typed text back to the field, and ValueExpression names that
        // field. Together they act like @bind-Value, so the next render passes the current value
        // back in.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _phone = value));
        builder.AddComponentParameter(11, "ValueExpression", (Expression<Func<string>>)(() => _phone));
        builder.CloseComponent();

        builder.OpenComponent<FluentTextInput>(12);
        builder.AddComponentParameter(13, "Label", "Code PIN");
        builder.AddComponentParameter(14, "TextInputType", TextInputType.Password);
        builder.AddComponentParameter(15, "Placeholder", "••••••••••");
        builder.AddComponentParameter(16, "MaxLength", 10);
        builder.AddComponentParameter(17, "Width", "100%");
        builder.AddComponentParameter(18, "Value", _pin);
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pin = value));
        builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<string>>)(() => _pin));
        builder.CloseComponent();

        // This warning appears before the user's second submit whenever _takeover is already set.
        if (_takeover)
            RenderMessageBar(builder, 21, MessageBarIntent.Warning,
                "Un autre poste est déjà actif pour ce compte. Remplacer ce poste arrêtera sa sauvegarde cloud.");

        builder.OpenComponent<FluentButton>(22);
        builder.AddComponentParameter(23, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkAsync));
        builder.AddComponentParameter(25, "Loading", _loading);
        builder.AddComponentParameter(26, "Width", "100%");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(b =>
            b.AddContent(28, _takeover ? "Remplacer le poste actif" : "Se connecter")));
        builder.CloseComponent();

        builder.OpenComponent<FluentButton>(29);
        builder.AddComponentParameter(30, "Appearance", ButtonAppearance.Transparent);
        builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLicense));
        builder.AddComponentParameter(32, "Width", "100%;");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(b => b.AddContent(34, "← Retour à la licence")));
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(_errorMsg))
            RenderMessageBar(builder, 35, MessageBarIntent.Error, _errorMsg);

        if (!string.IsNullOrEmpty(_successMsg))
            RenderMessageBar(builder, 36, MessageBarIntent.Success, _successMsg);
    }

    /// <summary>
    /// OpenRegion gives the bar its own sequence scope, so the inner numbers 0 to 3 can repeat at
    /// every call. Only the outer sequence passed in must be unique where the helper is called.
    /// </summary>
    private static void RenderMessageBar(RenderTreeBuilder builder, int sequence, MessageBarIntent intent, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentMessageBar>(0);
        builder.AddComponentParameter(1, "Intent", intent);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The desktop check runs before the onboarding check. Either failure returns early, so the API
    /// is never called and the form never appears.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!PlatformInfo.IsDesktop)
        {
            _state = LinkState.NotDesktop;
            return;
        }
        if (!PlatformInfo.IsOnboarded)
        {
            _state = LinkState.NotOnboarded;
            return;
        }

        var uri = Nav.ToAbsoluteUri(Nav.Uri);
        // The query is parsed by hand without URL decoding. For example, "?takeover=1&x=2" yields
        // ["takeover","1"] and ["x","2"], so _takeover becomes true. Splitting with a count of 2
        // keeps any later '=' inside the value. A missing key, a key with no value, or any value
        // other than exactly "1" leaves it false.
        var qp = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2));
        var takeoverVal = qp.Where(p => p.Length == 2 && p[0] == "takeover").Select(p => p[1]).FirstOrDefault();
        _takeover = takeoverVal == "1";

        // The phone is prefilled only when the API returns info with a non-empty AccountPhone;
        // otherwise the field stays empty.
        var info = await Api.GetInfoAsync();
        if (info is not null && !string.IsNullOrEmpty(info.AccountPhone))
            _phone = info.AccountPhone;

        // The form state is set only after the await, and the component re-renders when
        // OnInitializedAsync completes.
        _state = LinkState.Form;
    }

    /// <summary>
    /// Verifies the credentials first, then links to the cloud. Every exit path leaves a message
    /// for the next render.
    /// </summary>
    private async Task LinkAsync()
    {
        // Validation returns before _loading is set, so the button never shows busy for empty
        // fields.
        if (string.IsNullOrWhiteSpace(_phone) || string.IsNullOrWhiteSpace(_pin))
        {
            _errorMsg = "Veuillez remplir tous les champs.";
            return;
        }
        _loading = true; _errorMsg = ""; _successMsg = "";
        try
        {
            // The PIN's UTF-8 bytes are hashed with SHA-256 and encoded as Base64, always giving a
            // 44-character string. That same hash goes to both API calls.
            var pinBytes = Encoding.UTF8.GetBytes(_pin);
            var hash = Convert.ToBase64String(SHA256.HashData(pinBytes));

            // The phone is trimmed for both calls, but the PIN is hashed exactly as typed.
            var (verify, verifyError) = await Api.LoginAsync(new LoginRequest { Phone = _phone.Trim(), PinHash = hash });
            if (verify is null)
            {
                _errorMsg = verifyError ?? "Numéro ou PIN incorrect.";
                return;
            }

            var (response, conflict) = await Api.CloudLoginAsync(_phone.Trim(), hash, false, _takeover);
            if (response is not null)
            {
                _successMsg = "Poste connecté à votre compte cloud. La première synchronisation est en cours.";
                // The delay keeps the success message visible before navigating. _loading stays
                // true until finally runs.
                await Task.Delay(1200);
                Nav.NavigateTo("/license");
                return;
            }

            // On the first conflict the method only arms _takeover and returns, so a second click
            // sends takeover=true. A conflict that occurs while _takeover is already true falls
            // through to the generic error.
            if (conflict?.LockConflict == true && !_takeover)
            {
                _takeover = true;
                _errorMsg = "Un autre poste est déjà actif pour ce compte. Confirmez pour le remplacer.";
                return;
            }

            _errorMsg = "Échec de la connexion au serveur cloud. Vérifiez votre connexion Internet.";
        }
        catch
        {
            _errorMsg = "Erreur de connexion au serveur.";
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// The link button on the form returns to the license page without saving anything.
    /// </summary>
    private void GoToLicense() => Nav.NavigateTo("/license");
    private void GoToOnboarding() => Nav.NavigateTo("/onboarding");
}
