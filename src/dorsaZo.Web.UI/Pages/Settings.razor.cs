/*
 * A settings page at /settings that builds its markup by hand with RenderTreeBuilder from cards
 * for account, application, about and session. OnInitializedAsync reads the phone number from the
 * stored token's payload. On desktop it also loads the subscription status, account alias and
 * startup/tray preferences through the API, and keeps defaults when those calls fail. The switch
 * handlers save one preference each and restore the old value when the save fails.
 * CheckUpdateAsync sets a flag that both the update text and the buttons read, and re-renders
 * before and after the check.
 */
using System.Text.Json;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages;

[Route("/settings")]
public class Settings : ComponentBase
{
    /// <summary>
    /// Style for the secondary line under each label in AddLabelBlock.
    /// </summary>
    private const string HintStyle = "color:var(--colorNeutralForeground2);display:block;";

    [Inject] private IAppUpdateService UpdateService { get; set; } = default!;
    [Inject] private IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;
    [Inject] private TokenService TokenService { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private string _phone = "";
    private string _alias = "";
    /// <summary>
    /// The default status text, which stays when the status call fails or returns an unknown
    /// status.
    /// </summary>
    private string _statusText = "Non connecté";
    private bool _isDesktop;
    private bool _checkingUpdate;
    private bool _launchOnStartup;
    /// <summary>
    /// Starts true, so the tray switch shows on until saved preferences load and replace it.
    /// </summary>
    private bool _minimizeToTray = true;

    /// <summary>
    /// Fixed sequence numbers 4 to 8 number the heading and cards inside the stack; the application
    /// card is left out entirely off desktop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "20px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            AddText(content, 4, "Paramètres", TextSize.Size500, TextWeight.Semibold, null);

            AddCard(content, 5, BuildAccountCard);

            if (_isDesktop)
            {
                AddCard(content, 6, BuildApplicationCard);
            }

            AddCard(content, 7, BuildAboutCard);
            AddCard(content, 8, BuildSessionCard);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The PIN row always shows a fixed mask, never a stored value; the status row appears only on
    /// desktop, where the status was loaded.
    /// </summary>
    private void BuildAccountCard(RenderTreeBuilder builder)
    {
        AddCardHead(builder, 0, "Compte du poste");
        AddInfoRow(builder, 1, "Numéro de téléphone", _phone, false);
        AddInfoRow(builder, 2, "Identifiant de connexion", string.IsNullOrWhiteSpace(_alias) ? "—" : _alias, false);
        AddInfoRow(builder, 3, "Code PIN", "••••••", false);

        if (_isDesktop)
        {
            AddInfoRow(builder, 4, "Statut", _statusText, false);
        }
    }

    private void BuildApplicationCard(RenderTreeBuilder builder)
    {
        AddCardHead(builder, 0, "Application");
        AddSwitchRow(builder, 1, "Lancer au démarrage de Windows",
            "Pour que vos téléphones puissent toujours se synchroniser", _launchOnStartup, OnLaunchChanged);
        AddSwitchRow(builder, 2, "Garder dans la zone de notification",
            "L'application reste active en fermant la fenêtre", _minimizeToTray, OnTrayChanged);
    }

    /// <summary>
    /// The update text is picked in priority order: a running check wins, then an available update,
    /// else up to date; on non-desktop only the version row renders.
    /// </summary>
    private void BuildAboutCard(RenderTreeBuilder builder)
    {
        AddCardHead(builder, 0, "À propos");
        AddInfoRow(builder, 1, "Version de l'application", UpdateService.InstalledVersion, true);

        if (_isDesktop)
        {
            var updateText = _checkingUpdate
                ? "Vérification en cours…"
                : UpdateService.IsUpdateAvailable
                    ? "Mise à jour disponible : " + UpdateService.LatestVersion
                    : "Vous êtes à jour";

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "set-row");
            AddLabelBlock(builder, 4, "Mises à jour", updateText, true);
            AddButton(builder, 5, "Vérifier les mises à jour", ButtonAppearance.Primary, ButtonSize.Medium,
                _checkingUpdate, CheckUpdateAsync, new Icons.Regular.Size20.ArrowSync());
            builder.CloseElement();

            // The install button is hidden during a check, so it never sits next to the "checking"
            // text.
            if (UpdateService.IsUpdateAvailable && !_checkingUpdate)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "set-row");
                AddButton(builder, 8, "Mettre à jour maintenant", ButtonAppearance.Outline, null,
                    false, InstallUpdateAsync, new Icons.Regular.Size20.ArrowDownload());
                builder.CloseElement();
            }
        }
    }

    private void BuildSessionCard(RenderTreeBuilder builder)
    {
        AddCardHead(builder, 0, "Session");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "set-row");
        AddButton(builder, 3, "Se déconnecter", ButtonAppearance.Primary, null,
            false, Logout, new Icons.Regular.Size20.SignOut());
        builder.CloseElement();
    }

    /// <summary>
    /// Opens no region, so it takes two numbers from the caller's sequence space: sequence for the
    /// card and sequence + 1 for its content.
    /// </summary>
    private static void AddCard(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenComponent<FluentCard>(sequence);
        builder.AddAttribute(sequence + 1, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// The title goes in as raw markup, not encoded text, so it must already be valid markup; every
    /// caller passes a fixed literal.
    /// </summary>
    private static void AddCardHead(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.AddMarkupContent(sequence, "<div class=\"set-head\">" + title + "</div>");
    }

    /// <summary>
    /// The region gives the row its own sequence space, so the inner numbers 0 to 2 can repeat in
    /// each row. A null value renders an empty secondary line.
    /// </summary>
    private static void AddInfoRow(RenderTreeBuilder builder, int sequence, string label, object? value, bool grow)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "set-row");
        AddLabelBlock(builder, 2, label, value, grow);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The callback is created with this component as receiver, so Blazor re-renders the page after
    /// onChanged finishes, showing a reverted value too.
    /// </summary>
    private void AddSwitchRow(RenderTreeBuilder builder, int sequence, string label, string hint,
        bool value, Func<bool, Task> onChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "set-row");
        AddLabelBlock(builder, 2, label, hint, true);
        builder.OpenComponent<FluentSwitch>(3);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, onChanged));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// With grow, flex:1 and min-width:0 let the block take the row's spare width and shrink beside
    /// a switch or button instead of pushing it out.
    /// </summary>
    private static void AddLabelBlock(RenderTreeBuilder builder, int sequence, string label, object? value, bool grow)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        if (grow)
        {
            builder.AddAttribute(1, "style", "flex:1;min-width:0;");
        }
        AddText(builder, 2, label, TextSize.Size200, TextWeight.Semibold, null);
        AddText(builder, 3, value, TextSize.Size200, null, HintStyle);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Weight and Style are set only when given, so FluentText keeps its own defaults otherwise;
    /// the text is added as content, so it is encoded.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, object? text,
        TextSize size, TextWeight? weight, string? style)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentText>(0);
        builder.AddComponentParameter(1, "Size", size);
        if (weight != null)
        {
            builder.AddComponentParameter(2, "Weight", weight);
        }
        if (style != null)
        {
            builder.AddComponentParameter(3, "Style", style);
        }
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Size is optional for the same reason; passing disabled from _checkingUpdate stops a second
    /// check from starting while one runs.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, ButtonAppearance appearance,
        ButtonSize? size, bool disabled, Func<Task> onClick, Icon icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentButton>(0);
        builder.AddComponentParameter(1, "Appearance", appearance);
        if (size != null)
        {
            builder.AddComponentParameter(2, "Size", size);
        }
        builder.AddComponentParameter(3, "Disabled", disabled);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(5, "IconStart", icon);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every step degrades quietly: an empty token leaves _phone as "", and a failed status or
    /// preferences call leaves the field defaults in place.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _isDesktop = PlatformInfo.IsDesktop;

        // Numéro de téléphone dérivé du token JWT
        var token = await TokenService.GetAsync();
        if (!string.IsNullOrEmpty(token))
        {
            _phone = ExtractPhone(token);
        }

        // Statut cloud + identifiant (desktop uniquement)
        if (_isDesktop)
        {
            try
            {
                var status = await Api.GetSubscriptionStatusAsync();
                _alias      = status?.AccountAlias ?? "";
                // A null status, or any value other than "active" or "grace", falls to "Non
                // connecté".
                _statusText = status?.Status switch
                {
                    "active" => "Connecté au cloud",
                    "grace"  => "Période de grâce — renouvelez votre abonnement",
                    _        => "Non connecté"
                };
            }
            catch { _statusText = "Non connecté"; }

            // Préférences de démarrage et de zone de notification
            try
            {
                var prefs = await Api.GetShopPrefsAsync();
                // A null result keeps the default switch values rather than clearing them.
                if (prefs != null)
                {
                    _launchOnStartup  = prefs.LaunchOnStartup;
                    _minimizeToTray   = prefs.MinimizeToTray;
                }
            }
            catch { }
        }
    }

    private async Task OnLaunchChanged(bool value)
    {
        // The switch state is updated locally before the save and set back if the save fails, so
        // the UI shows what the server keeps.
        _launchOnStartup = value;
        // A response whose Res is null counts as a failed save, the same as an exception. Only
        // LaunchOnStartup is set in the request object.
        try { if ((await Api.UpdateShopPrefsAsync(new() { LaunchOnStartup = value })).Res is null) _launchOnStartup = !value; }
        catch { _launchOnStartup = !value; }
    }

    /// <summary>
    /// Same pattern as OnLaunchChanged, for the tray preference alone.
    /// </summary>
    private async Task OnTrayChanged(bool value)
    {
        _minimizeToTray = value;
        try { if ((await Api.UpdateShopPrefsAsync(new() { MinimizeToTray = value })).Res is null) _minimizeToTray = !value; }
        catch { _minimizeToTray = !value; }
    }

    /// <summary>
    /// The first re-render shows "Vérification en cours…" and disables the button before the await.
    /// The flag is cleared even when the check throws, so the button always re-enables.
    /// </summary>
    private async Task CheckUpdateAsync()
    {
        _checkingUpdate = true;
        await InvokeAsync(StateHasChanged);
        try { await UpdateService.CheckForUpdateAsync(); } catch { }
        _checkingUpdate = false;
        await InvokeAsync(StateHasChanged);
    }

    private async Task InstallUpdateAsync() => await UpdateService.DownloadAndInstallAsync();

    /// <summary>
    /// Navigation happens only after LogoutAsync returns; if it throws, the page stays put.
    /// </summary>
    private async Task Logout()
    {
        await Api.LogoutAsync();
        Nav.NavigateTo("/login", replace: false);
    }

    /// <summary>
    /// Decodes only the middle, payload segment of a three-part token; the signature is not read.
    /// It returns "—" for a wrong part count, a missing claim or any decode or parse error, and ""
    /// when the claim is JSON null.
    /// </summary>
    private static string ExtractPhone(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return "—";
            // Converts base64url to standard base64 by mapping '-' to '+' and '_' to '/'.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of 4: a length of 10 gives remainder 2 and two '=', 11 gives
            // remainder 3 and one '='. Remainder 1 gives three '=', which FromBase64String
            // rejects, so the catch returns "—".
            var padding = payload.Length % 4;
            var padded  = padding > 0 ? payload + new string('=', 4 - padding) : payload;
            var bytes   = Convert.FromBase64String(padded);
            var json    = System.Text.Encoding.UTF8.GetString(bytes);
            using var doc = JsonDocument.Parse(json);
            // GetString throws for a non-string claim, which the catch also turns into "—".
            return doc.RootElement.TryGetProperty(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone", out var c)
                ? c.GetString() ?? "" : "—";
        }
        catch { return "—"; }
    }
}
