/*
 * Builds the application shell around every routed page and decides, on each navigation, whether
 * that page may be shown at all. On Desktop, TryRedirectAsync sends users who have not finished
 * onboarding, are not activated, or sit on the landing page elsewhere; BuildRenderTree mirrors the
 * same conditions and draws nothing while that navigation is pending. Public pages get only a bare
 * wrapper. Private pages get a header, a sidebar, a notification panel and banners, fed by
 * subscription status and notifications loaded from the API. The first private page of a session
 * reads the phone claim from the access token and starts SignalR. Session-expiry and data-refresh
 * events, a 30-second relabel timer and SignalR pushes re-render the layout; DisposeAsync releases
 * all of them.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Text.Json;

namespace dorsaZo.Web.UI.Shared;

/// <summary>
/// Implements IAsyncDisposable so that the event subscriptions, the relabel timer and the SignalR
/// connection opened here are released when the layout is torn down.
/// </summary>
public class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    [Inject] private DataRefreshService Refresh { get; set; } = default!;
    [Inject] private SessionState Session { get; set; } = default!;
    [Inject] private Abstractions.IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;
    [Inject] private SignalRService SignalR { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    [Inject] private TokenService TokenService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Empty until the first private page of the session has been set up; OnParametersSetAsync uses
    /// "" as the signal to read the token, subscribe to SignalR and load notifications, so
    /// resetting it would repeat that setup.
    /// </summary>
    private string phone = "";
    /// <summary>
    /// Sidebar open state; starts open and is replaced from localStorage in OnInitializedAsync,
    /// then saved again by every ToggleNav.
    /// </summary>
    private bool _navOpen = true;
    private static readonly string _navStorageKey = "cymevo_nav_open";
    private int _unreadCount = 0;
    private List<NotificationDto> _notifications = new();
    private bool _showNotifications = false;
    private bool _showProfileMenu = false;
    /// <summary>
    /// Paths, relative to the base URI, that render without the shell; IsPublicPage accepts an
    /// exact match or a match after a slash, so "onboarding/trial" and "x/onboarding/trial" both
    /// count.
    /// </summary>
    private static readonly string[] PublicRoutes =
        ["login", "onboarding", "onboarding/offers", "onboarding/trial", "onboarding/success",
         "activate", "license/link"];
    private bool _isTestMode = false;
    /// <summary>
    /// Last subscription status from the API, or null before loading or after a failed call; the
    /// license card, the sync label, the profile lines and the test-mode banner all read it.
    /// </summary>
    private SubscriptionStatusDto? _status;
    /// <summary>
    /// True while a manual refresh runs; it drives the spinner on the refresh button and blocks a
    /// second click from starting another refresh.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Cancels the 30-second relabel loop started after the first render; it is created only once
    /// and disposed in DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _syncLabelCts;

    // ── Rendu ────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Une redirection est en attente (voir TryRedirectAsync) : rien à afficher.
        if (PlatformInfo.IsDesktop && !PlatformInfo.IsOnboarded && !Navigation.Uri.Contains("/onboarding"))
            return;
        // A Desktop that is onboarded but not activated is about to be sent to /activate by
        // TryRedirectAsync, unless it is already on one of the pages listed here.
        if (PlatformInfo.IsDesktop && PlatformInfo.IsOnboarded && !PlatformInfo.IsDesktopActivated
            && !Navigation.Uri.Contains("/activate")
            && !Navigation.Uri.Contains("/license/link")
            && !Navigation.Uri.Contains("/login")
            && !Navigation.Uri.Contains("/onboarding"))
            return;
        // On Desktop the landing page always redirects to /login or /dashboard, so rendering it
        // would only flash.
        if (PlatformInfo.IsDesktop && IsLandingPage())
            return;

        // Public pages skip the header, the sidebar and the footer; the landing page is not even
        // wrapped, and other public pages get a single "public-page" div.
        if (IsPublicPage())
        {
            if (IsLandingPage())
            {
                builder.AddContent(0, Body);
                return;
            }
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "public-page");
            builder.AddContent(3, Body);
            builder.CloseElement();
            return;
        }

        // The sequence numbers here are unique only within this method; each Render* helper is
        // wrapped in its own region, so it can restart numbering at 0 without clashing with the
        // diff here.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "layout-root");

        builder.OpenRegion(6);
        RenderHeader(builder);
        builder.CloseRegion();

        // Set by LoadStatusAsync from the status DTO, so the banner appears only once the status
        // has loaded.
        if (_isTestMode)
        {
            builder.AddMarkupContent(7,
                "<div style=\"background:#fff4ce;color:#6b4f00;font-size:var(--fontSizeBase200);padding:6px 16px;text-align:center;border-bottom:1px solid #f0df9c;\">" +
                "MODE TEST — Les paiements et abonnements sont simulés. Aucune transaction réelle.</div>");
        }

        if (PlatformInfo.IsDesktop && PlatformInfo.IsReplaced)
        {
            builder.AddMarkupContent(8,
                "<div style=\"background:#fde7e9;color:#a32d2d;font-size:var(--fontSizeBase200);padding:6px 16px;text-align:center;border-bottom:1px solid #f3c1c6;\">" +
                "Ce poste a été remplacé par un autre Desktop. La sauvegarde cloud est arrêtée — vos données restent disponibles en local.</div>");
        }

        // The panel is rendered before layout-body and positions itself as a fixed overlay under
        // the header.
        if (_showNotifications)
        {
            builder.OpenRegion(9);
            RenderNotificationPanel(builder);
            builder.CloseRegion();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "layout-body");

        builder.OpenRegion(12);
        RenderSidebar(builder);
        builder.CloseRegion();

        // The backdrop exists only while the sidebar is open; clicking it calls ToggleNav, which
        // closes the sidebar and saves that state.
        if (_navOpen)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sidebar-backdrop");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNav));
            builder.CloseElement();
        }

        builder.OpenElement(16, "main");
        builder.AddAttribute(17, "class", "layout-content");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "style", "flex:1;padding:16px;");
        builder.AddContent(20, Body);
        builder.CloseElement();
        builder.OpenElement(21, "footer");
        builder.AddAttribute(22, "class", "layout-footer");
        builder.AddMarkupContent(23, "&copy; ");
        // The year is read at render time, so the footer follows the local clock of the machine
        // that renders.
        builder.AddContent(24, DateTime.Now.Year);
        builder.AddMarkupContent(25, " dorsaZo");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the top bar: on the left, the menu toggle and the product name; on the right, the
    /// sync label, the refresh button and the notification bell with its unread badge. The nested
    /// ChildContent fragments each restart their own sequence numbering.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "layout-header");
        builder.OpenComponent<FluentStack>(2);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(4, "Style", "justify-content:space-between;width:100%;");
        builder.AddComponentParameter(5, "Padding", "px-3 ");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<FluentStack>(0);
            stack.AddComponentParameter(1, "VerticalAlignment", VerticalAlignment.Center);
            stack.AddComponentParameter(2, "ChildContent", (RenderFragment)(left =>
            {
                left.OpenComponent<FluentButton>(0);
                left.AddComponentParameter(1, "Appearance", ButtonAppearance.Transparent);
                left.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNav));
                left.AddComponentParameter(3, "IconStart", new Icons.Regular.Size20.Navigation());
                left.AddComponentParameter(4, "Style", "color:white;");
                left.CloseComponent();

                left.OpenComponent<FluentText>(5);
                left.AddComponentParameter(6, "Weight", TextWeight.Bold);
                left.AddComponentParameter(7, "Size", TextSize.Size400);
                left.AddComponentParameter(8, "Style", "color:white;");
                left.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(0, "dorsaZo")));
                left.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<FluentStack>(3);
            stack.AddComponentParameter(4, "VerticalAlignment", VerticalAlignment.Center);
            stack.AddComponentParameter(5, "HorizontalAlignment", HorizontalAlignment.End);
            stack.AddComponentParameter(6, "HorizontalGap", "10");
            stack.AddComponentParameter(7, "ChildContent", (RenderFragment)(right =>
            {
                // LastSyncText is empty when the status has no LastBackupAt, so the label is
                // omitted rather than shown blank.
                if (!string.IsNullOrEmpty(LastSyncText))
                {
                    right.OpenComponent<FluentText>(0);
                    right.AddComponentParameter(1, "Size", TextSize.Size100);
                    right.AddComponentParameter(2, "Style", "color:rgba(255,255,255,.9);white-space:nowrap;");
                    right.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, LastSyncText)));
                    right.CloseComponent();
                }

                right.OpenComponent<FluentButton>(4);
                right.AddComponentParameter(5, "IconStart", new Icons.Regular.Size16.ArrowClockwise());
                right.AddComponentParameter(6, "Appearance", ButtonAppearance.Transparent);
                right.AddComponentParameter(7, "Style", "color:white;");
                right.AddComponentParameter(8, "Title", "Actualiser");
                // Bound to _syncing so that the button shows its loading state for the whole run
                // of RefreshDataAsync, including its two-second hold.
                right.AddComponentParameter(9, "Loading", _syncing);
                right.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshDataAsync));
                right.CloseComponent();

                right.OpenElement(11, "div");
                right.AddAttribute(12, "style", "position:relative;");
                right.OpenComponent<FluentButton>(13);
                right.AddComponentParameter(14, "IconStart", new Icons.Regular.Size20.Alert());
                right.AddComponentParameter(15, "Appearance", ButtonAppearance.Transparent);
                right.AddComponentParameter(16, "Style", "color:white;");
                right.AddComponentParameter(17, "Title", "Notifications");
                right.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNotifications));
                right.CloseComponent();
                // The badge is absolutely positioned over the bell; with pointer-events:none,
                // clicks go through to the button underneath.
                if (_unreadCount > 0)
                {
                    right.OpenElement(19, "span");
                    right.AddAttribute(20, "style", "position:absolute;top:-4px;right:-4px;font-size:10px;min-width:18px;height:18px;line-height:18px;border-radius:9px;background:#d13438;color:white;text-align:center;font-weight:600;pointer-events:none;");
                    right.AddContent(21, _unreadCount);
                    right.CloseElement();
                }
                right.CloseElement();
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the dropdown list of notifications: a header with "mark all read" when any are unread,
    /// an empty-state message, then one clickable row per notification, highlighted while unread.
    /// </summary>
    private void RenderNotificationPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "position:fixed;top:52px;right:16px;width:380px;max-height:480px;overflow-y:auto;background:white;border:1px solid #e0e0e0;border-radius:8px;box-shadow:0 4px 12px rgba(0,0,0,0.15);z-index:1000;");

        builder.OpenComponent<FluentStack>(2);
        builder.AddComponentParameter(3, "Padding", "12 16");
        builder.AddComponentParameter(4, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(5, "HorizontalAlignment", HorizontalAlignment.SpaceBetween);
        builder.AddComponentParameter(6, "Style", "border-bottom:1px solid #f0f0f0;");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(head =>
        {
            head.OpenComponent<FluentText>(0);
            head.AddComponentParameter(1, "Weight", TextWeight.Semibold);
            head.AddComponentParameter(2, "Size", TextSize.Size200);
            head.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Notifications")));
            head.CloseComponent();
            if (_unreadCount > 0)
            {
                head.OpenComponent<FluentLink>(4);
                head.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAllRead));
                head.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Tout marquer lu")));
                head.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // The empty-state block and the foreach below are not exclusive; with no items the loop
        // simply adds nothing.
        if (_notifications.Count == 0)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "style", "padding:24px 16px;text-align:center;");
            builder.OpenComponent<FluentText>(10);
            builder.AddComponentParameter(11, "Size", TextSize.Size200);
            builder.AddComponentParameter(12, "Style", "color:var(--colorNeutralForeground3);");
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Aucune notification")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        foreach (var n in _notifications)
        {
            builder.OpenElement(14, "div");
            // The lambda captures the loop variable n; C# foreach gives a new variable on each
            // iteration, so every row opens its own notification.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNotification(n)));
            // Default action of the click is prevented; the row's behaviour comes only from
            // OpenNotification.
            builder.AddEventPreventDefaultAttribute(16, "onclick", true);
            builder.AddAttribute(17, "style", "padding:10px 16px;cursor:pointer;border-bottom:1px solid #f5f5f5;" + (!n.IsRead ? "background:#f0f7ff;" : ""));

            builder.OpenComponent<FluentText>(18);
            builder.AddComponentParameter(19, "Weight", TextWeight.Semibold);
            builder.AddComponentParameter(20, "Size", TextSize.Size200);
            builder.AddComponentParameter(21, "Style", "margin-bottom:2px;display:block;");
            builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(text => text.AddContent(0, n.Title)));
            builder.CloseComponent();

            builder.OpenComponent<FluentText>(23);
            builder.AddComponentParameter(24, "Size", TextSize.Size200);
            builder.AddComponentParameter(25, "Style", "color:#666;display:block;margin-bottom:2px;");
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(text => text.AddContent(0, n.Message)));
            builder.CloseComponent();

            builder.OpenComponent<FluentText>(27);
            builder.AddComponentParameter(28, "Size", TextSize.Size100);
            builder.AddComponentParameter(29, "Style", "color:#999;");
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(text => text.AddContent(0, FormatTime(n.CreatedAt))));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the sidebar: seven navigation links, a spacer, a profile button with a chevron that
    /// opens a small menu, and the license card fed by _status. The "open" class on the aside
    /// follows _navOpen.
    /// </summary>
    private void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "layout-sidebar " + (_navOpen ? "open" : ""));
        builder.AddAttribute(2, "id", "sidebar");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sidebar-inner");

        builder.OpenElement(5, "nav");
        builder.AddAttribute(6, "class", "sidebar-nav");
        // Each nav item takes a single sequence number, which its helper turns into a region, so
        // the inner numbers 0 to 5 of RenderNavItem never clash between items.
        RenderNavItem(builder, 7, "/dashboard", new Icons.Regular.Size20.Home(), "Tableau de bord");
        RenderNavItem(builder, 8, "/devices", new Icons.Regular.Size20.PhoneTablet(), "Appareils");
        RenderNavItem(builder, 9, "/sales", new Icons.Regular.Size20.ShoppingBag(), "Ventes");
        RenderNavItem(builder, 10, "/export", new Icons.Regular.Size20.ArrowDownload(), "Export");
        RenderNavItem(builder, 11, "/license", new Icons.Regular.Size20.RibbonStar(), "Licence");
        RenderNavItem(builder, 12, "/billing", new Icons.Regular.Size20.CreditCardPerson(), "Facturation");
        RenderNavItem(builder, 13, "/settings", new Icons.Regular.Size20.Settings(), "Paramètres");
        builder.CloseElement();

        builder.AddMarkupContent(14, "<div class=\"sidebar-spacer\"></div>");

        // Clicking anywhere on the profile button goes to /profile; the chevron inside it opens
        // the menu instead, because its click is stopped from reaching the button.
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "sidebar-profile " + (IsCurrent("/profile") ? "active" : ""));
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToProfile));
        builder.AddAttribute(18, "title", "Voir mon profil");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "profile-avatar");
        builder.AddContent(21, ProfileInitials());
        builder.CloseElement();
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "profile-names");
        builder.OpenElement(24, "b");
        builder.AddContent(25, ProfileLine1());
        builder.CloseElement();
        builder.OpenElement(26, "span");
        builder.AddContent(27, ProfileLine2());
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "profile-chevron");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleProfileMenu));
        // Without this, a click on the chevron would toggle the menu and also bubble up to the
        // button, navigating to /profile at the same time.
        builder.AddEventStopPropagationAttribute(31, "onclick", true);
        builder.AddAttribute(32, "title", "Menu profil");
        RenderIcon(builder, 33, new Icons.Regular.Size20.ChevronRight());
        builder.CloseElement();
        builder.CloseElement();

        if (_showProfileMenu)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "profile-menu");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToProfile));
            RenderIcon(builder, 39, new Icons.Regular.Size20.Person());
            // 41 and not 40, because RenderIcon at 39 also uses 40 for its Value parameter; the
            // same applies to 44 and 46 below.
            builder.AddContent(41, "Voir mon profil");
            builder.CloseElement();
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            RenderIcon(builder, 44, new Icons.Regular.Size20.SignOut());
            builder.AddContent(46, "Se déconnecter");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The status is passed as it is, including null before the first load or after a failed
        // call.
        builder.OpenComponent<Components.LicenseMiniCard>(47);
        builder.AddComponentParameter(48, "Status", _status);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one sidebar link inside a region opened at the caller's sequence number; the link
    /// gets the "active" class when IsCurrent matches its href. Label is at 5 because RenderIcon at
    /// 3 also takes 4.
    /// </summary>
    private void RenderNavItem<TIcon>(RenderTreeBuilder builder, int sequence, string href, TIcon icon, string label)
        where TIcon : Icon, new()
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", href);
        builder.AddAttribute(2, "class", "sidebar-nav-item " + (IsCurrent(href) ? "active" : ""));
        RenderIcon(builder, 3, icon);
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a Fluent icon instance in a FluentIcon component and consumes two sequence numbers,
    /// sequence and sequence + 1, so callers must leave a gap after each icon.
    /// </summary>
    private static void RenderIcon<TIcon>(RenderTreeBuilder builder, int sequence, TIcon icon)
        where TIcon : Icon, new()
    {
        builder.OpenComponent<FluentIcon<TIcon>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", icon);
        builder.CloseComponent();
    }

    /// <summary>
    /// Suffix test on the full URI after dropping a trailing slash; for example "…/sales/" becomes
    /// "…/sales" and matches "/sales". A query string would prevent a match.
    /// </summary>
    private bool IsCurrent(string route) =>
        Navigation.Uri.TrimEnd('/').EndsWith(route);

    /// <summary>
    /// Runs once per layout instance. Events are subscribed before any early return, so
    /// DisposeAsync can always unsubscribe them. It then handles an expiry that happened before
    /// this point, applies the Desktop redirects, restores the sidebar state and finally turns away
    /// private pages whose token cannot be used or refreshed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Écoute les événements de session expirée si l'API Web notifie le client.
        Session.Expired += OnSessionExpired;
        // Écoute les changements de données dispatchés par le hub Desktop → API Web → ici.
        Refresh.RefreshRequested += OnAccountDataChanged;

        // An expiry raised before this component existed would otherwise be missed, because the
        // handler above was not yet attached.
        if (Session.HasExpired)
        {
            OnSessionExpired(Session.ExpiredToken);
            return; // Navigation déjà demandée dans OnSessionExpired
        }

        // Redirection Desktop précoce : page d'accueil marketing → flow desktop adapté.
        if (await TryRedirectAsync()) return;

        try
        {
            // localStorage can be read only where JavaScript interop is available; any failure, or
            // a value that is not "true"/"false", leaves the sidebar at its default of open.
            var stored = await JS.InvokeAsync<string?>("localStorage.getItem", _navStorageKey);
            if (bool.TryParse(stored, out var open)) _navOpen = open;
        }
        catch { }

        // Pages publiques (login, onboarding) : pas de SignalR, pas de notifications.
        if (!IsPublicPage())
        {
            var tokenNow = await TokenService.GetAsync();
            // Token expiré : on n'empêche l'accès que s'il n'y a plus de refresh token —
            // sinon le prochain appel API rafraîchit le token et la session reste vivante.
            var hasRefresh = !string.IsNullOrEmpty(await TokenService.GetRefreshAsync());
            // Example: no token goes to /login; a token past its exp with a refresh token kept is
            // allowed; a token past its exp with no refresh token is cleared and goes to /login.
            if (string.IsNullOrEmpty(tokenNow) || (IsTokenExpired(tokenNow) && !hasRefresh))
            {
                await TokenService.ClearAsync();
                Navigation.NavigateTo("/login", forceLoad: false);
                return;
            }
        }
    }

    /// <summary>
    /// Runs on every navigation, because the layout receives a new Body each time. Redirects come
    /// first; the profile menu is then closed, and for private pages with a token it performs the
    /// one-time session setup and reloads the subscription status each time.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Re-évalue la redirection à chaque navigation (soumissions de formulaire, etc.).
        if (await TryRedirectAsync()) return;

        await base.OnParametersSetAsync();
        _showProfileMenu = false;

        var token = await TokenService.GetAsync();
        if (!string.IsNullOrEmpty(token) && !IsPublicPage())
        {
            // The first private page of the session (at start, or after sign-in or onboarding in
            // this same layout) reads the phone and starts SignalR and the notification bell.
            if (phone == "")
            {
                // The phone feeds the profile lines and the initials.
                phone = ExtractPhone(token);
                // Subscribed only once, guarded by the empty phone, so each pushed notification is
                // handled once; DisposeAsync removes it.
                SignalR.NotificationReceived += OnNotificationReceived;
                await SignalR.StartAsync();
                await LoadNotificationsAsync();
            }
            // Called on every private navigation, so a license change takes effect, with its
            // possible /no-license redirect, at the next page change.
            await LoadStatusAsync();
        }
    }

    /// <summary>Redirections ascendantes Desktop (onboarding, activation, landing).</summary>
    private async Task<bool> TryRedirectAsync()
    {
        // Portail Web : un utilisateur ne doit pas retomber sur /onboarding
        // (p.ex. clic sur le Back d'une étape d'onboarding) — retour au portail.
        if (!PlatformInfo.IsDesktop && IsOnboardingRoute())
        {
            // Returning true makes both callers stop, so nothing else runs for a page that is
            // being left.
            Navigation.NavigateTo("/", forceLoad: false);
            return true;
        }

        // Uri.Contains is used here, so any URI containing "/onboarding" counts as being on that
        // flow.
        if (PlatformInfo.IsDesktop && !PlatformInfo.IsOnboarded
            && !Navigation.Uri.Contains("/onboarding"))
        {
            Navigation.NavigateTo("/onboarding", forceLoad: false);
            return true;
        }

        // Not-yet-activated Desktops are held on /activate, but may still reach license linking,
        // login and onboarding to complete activation.
        if (PlatformInfo.IsDesktop && PlatformInfo.IsOnboarded && !PlatformInfo.IsDesktopActivated
            && !Navigation.Uri.Contains("/activate")
            && !Navigation.Uri.Contains("/license/link")
            && !Navigation.Uri.Contains("/login")
            && !IsOnboardingRoute())
        {
            Navigation.NavigateTo("/activate", forceLoad: false);
            return true;
        }

        // Same token rule as OnInitializedAsync: no token, or an expired token with no refresh
        // token, means clear and go to /login; otherwise go to /dashboard.
        if (PlatformInfo.IsDesktop && IsLandingPage())
        {
            var tokenNow = await TokenService.GetAsync();
            var hasRefresh = !string.IsNullOrEmpty(await TokenService.GetRefreshAsync());
            if (string.IsNullOrEmpty(tokenNow) || (IsTokenExpired(tokenNow) && !hasRefresh))
            {
                await TokenService.ClearAsync();
                Navigation.NavigateTo("/login", forceLoad: false);
            }
            else
            {
                Navigation.NavigateTo("/dashboard", forceLoad: false);
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reverses everything the layout set up: both session events, the relabel loop and the SignalR
    /// handler and connection. Removing a handler that was never added has no effect in C#, so this
    /// is valid even if the session setup never ran.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Session.Expired -= OnSessionExpired;
        Refresh.RefreshRequested -= OnAccountDataChanged;
        // Cancellation ends the Task.Delay in TickSyncLabelAsync with OperationCanceledException,
        // which that loop catches, so it stops quietly.
        _syncLabelCts?.Cancel();
        _syncLabelCts?.Dispose();
        SignalR.NotificationReceived -= OnNotificationReceived;
        await SignalR.DisposeAsync();
    }

    /// <summary>
    /// May be raised outside the renderer's synchronisation context, so the work is queued through
    /// InvokeAsync and not awaited. The token passed in is the one that expired; it is compared
    /// with the stored token to tell a stale event from a real expiry.
    /// </summary>
    private void OnSessionExpired(string? token)
    {
        _ = InvokeAsync(async () =>
        {
            // Si l'utilisateur s'est reconnecté pendant l'événement, on garde le
            // nouveau token et on annule l'expiration pour cet événement obsolète.
            var currentToken = await TokenService.GetAsync();
            // Both tokens must be known and different; if either is null the event is treated as a
            // real expiry and the session is cleared.
            if (currentToken != null && token != null && currentToken != token)
            {
                Session.ClearExpired();
                return;
            }
            await TokenService.ClearAsync();
            Session.ClearExpired();
            // Already on the login page: the expiry is cleared without navigating again, so the
            // login form is not reloaded.
            if (!Navigation.Uri.Contains("/login", StringComparison.OrdinalIgnoreCase))
                Navigation.NavigateTo("/login?expired=1", forceLoad: false);
        });
    }

    /// <summary>
    /// Fetches the subscription status, then sends Web portal users with no usable license to
    /// /no-license. A failed call leaves _status null, and a null status skips both checks, so an
    /// unreachable API never bounces the user.
    /// </summary>
    private async Task LoadStatusAsync()
    {
        try
        {
            _status = await Api.GetSubscriptionStatusAsync();
            _isTestMode = _status?.IsTestMode ?? false;
        }
        catch { _status = null; }

        // Portail Web : pas de licence donnant accès → page dédiée.
        // Robuste à tout statut non prévu — seul un vrai trial/active/grace donne accès.
        if (!PlatformInfo.IsDesktop && _status is not null
            && !HasPortalAccess(_status)
            && !IsOnNoLicensePage())
        {
            Navigation.NavigateTo("/no-license", forceLoad: false);
        }

        // Portail Web + licence Desktop-only : la licence ne s'utilise pas dans la
        // gestion — même page.
        if (!PlatformInfo.IsDesktop && _status is not null
            && IsDesktopLocalOnly(_status)
            && !IsOnNoLicensePage())
        {
            Navigation.NavigateTo("/no-license", forceLoad: false);
        }
    }

    /// <summary>
    /// Only the three listed statuses grant access; any other value, or a missing AccountLicense,
    /// counts as no access.
    /// </summary>
    private static bool HasPortalAccess(SubscriptionStatusDto status) =>
        status.AccountLicense is { Status: "trial" or "active" or "grace" };

    /// <summary>
    /// A null LicenseKind is passed as "" to BaseKind; the license is Desktop-only only when
    /// BaseKind returns "DesktopLocal".
    /// </summary>
    private static bool IsDesktopLocalOnly(SubscriptionStatusDto status) =>
        status.AccountLicense is { } lic
        && dorsaZo.Shared.Dtos.LicenseProducts.BaseKind(lic.LicenseKind ?? "") == "DesktopLocal";

    private bool IsOnNoLicensePage() =>
        Navigation.Uri.Contains("/no-license", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches "onboarding" and its sub-paths on the path without query or trailing slash; for
    /// example "onboarding/offers?x=1" becomes "onboarding/offers", which matches.
    /// </summary>
    private bool IsOnboardingRoute()
    {
        var p = CurrentPath;
        return p == "onboarding" || p.StartsWith("onboarding/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Handler for data-refresh broadcasts. Only the "all", "license" and "devices" scopes reload
    /// the status; any other scope set is ignored. The reload is queued through InvokeAsync and the
    /// handler returns a completed task at once.
    /// </summary>
    private Task OnAccountDataChanged(string[] scopes)
    {
        // Seules les données portail (licence / devices) concernent le layout.
        if (!scopes.Any(s => s is "all" or "license" or "devices"))
            return Task.CompletedTask;
        _ = InvokeAsync(async () => { await LoadStatusAsync(); StateHasChanged(); });
        return Task.CompletedTask;
    }

    // ── Indicateur de fraîcheur du sync ─────────────────────────
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only one loop per layout; later renders must not start another one.
        if (!firstRender) return;
        _syncLabelCts = new CancellationTokenSource();
        _ = TickSyncLabelAsync(_syncLabelCts.Token);
    }

    /// <summary>
    /// Forces a re-render every 30 seconds so that the relative time in LastSyncText moves on even
    /// when no data changes; it ends when the token is cancelled.
    /// </summary>
    private async Task TickSyncLabelAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Relative age of the last backup, prefixed "Synchronisé " on Desktop and "Desktop synchronisé
    /// " on the Web portal. A DateTime with unspecified kind is taken as UTC, not converted.
    /// </summary>
    private string LastSyncText
    {
        get
        {
            var last = _status?.LastBackupAt;
            if (last is null) return "";
            var prefix = PlatformInfo.IsDesktop ? "Synchronisé " : "Desktop synchronisé ";
            var utc = last.Value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(last.Value, DateTimeKind.Utc)
                : last.Value.ToUniversalTime();
            return prefix + Rel(DateTime.UtcNow - utc);
        }
    }

    /// <summary>
    /// Each unit is truncated, not rounded: 59 s gives "à l'instant", 90 min gives TotalHours 1.5
    /// and so "il y a 1 h", 47 h gives "il y a 1 j".
    /// </summary>
    private static string Rel(TimeSpan diff)
    {
        if (diff.TotalMinutes < 1) return "à l'instant";
        if (diff.TotalMinutes < 60) return $"il y a {(int)diff.TotalMinutes} min";
        if (diff.TotalHours < 24) return $"il y a {(int)diff.TotalHours} h";
        return $"il y a {(int)diff.TotalDays} j";
    }

    /// <summary>
    /// Guarded against re-entry by _syncing. On Desktop it first asks the API for a server sync,
    /// ignoring failures; it then broadcasts an "all" refresh and keeps the spinner for two seconds
    /// before clearing it.
    /// </summary>
    private async Task RefreshDataAsync()
    {
        if (_syncing) return;
        _syncing = true;
        StateHasChanged();

        try
        {
            // Desktop : demande un vrai sync serveur (fire-and-forget ; le cycle complète
            // en quelques secondes, le label sera mis à jour au prochain re-render).
            if (PlatformInfo.IsDesktop)
                await Api.RequestSyncAsync();
        }
        catch { /* non-bloquant */ }

        // Raised even when the Desktop sync request failed, so local views still reload.
        Refresh.Request("all");

        // Affichage prudent : le sync évolue, le label sera mis à jour au prochain cycle.
        await Task.Delay(TimeSpan.FromSeconds(2));
        _syncing = false;
        await InvokeAsync(StateHasChanged);
    }

    // ── Notifications ────────────────────────────────────────────

    private async Task LoadNotificationsAsync()
    {
        try
        {
            _notifications = await Api.GetNotificationsAsync();
            _unreadCount = _notifications.Count(n => !n.IsRead);
        }
        catch
        {
            _notifications = new();
            _unreadCount = 0;
        }
    }

    /// <summary>
    /// Pushed notifications go to the top of the list and the unread count is recomputed over the
    /// whole list, not incremented. The render is queued through InvokeAsync because the push may
    /// arrive from outside the renderer's context.
    /// </summary>
    private async Task OnNotificationReceived(NotificationDto notif)
    {
        _notifications.Insert(0, notif);
        _unreadCount = _notifications.Count(n => !n.IsRead);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Every opening reloads from the API, so the panel shows server state, including items read
    /// elsewhere; closing makes no call.
    /// </summary>
    private async Task ToggleNotifications()
    {
        _showNotifications = !_showNotifications;
        if (_showNotifications)
            await LoadNotificationsAsync();
    }

    /// <summary>
    /// Marks the item read locally even when the API call fails, so the badge drops at once. The
    /// panel closes, then the app navigates to the item's ActionRoute if it has one.
    /// </summary>
    private async Task OpenNotification(NotificationDto n)
    {
        if (!n.IsRead)
        {
            try { await Api.MarkNotificationReadAsync(n.Id); } catch { }
            n.IsRead = true;
            _unreadCount = _notifications.Count(x => !x.IsRead);
        }
        _showNotifications = false;
        if (!string.IsNullOrEmpty(n.ActionRoute))
            Navigation.NavigateTo(n.ActionRoute, forceLoad: false);
    }

    /// <summary>
    /// Like OpenNotification, local state is updated whatever the API returns, so the badge shows 0
    /// at once.
    /// </summary>
    private async Task MarkAllRead()
    {
        try { await Api.MarkAllNotificationsReadAsync(); } catch { }
        foreach (var n in _notifications) n.IsRead = true;
        _unreadCount = 0;
    }

    /// <summary>
    /// Saves the new state as lowercase "true"/"false", the form OnInitializedAsync reads back with
    /// bool.TryParse; a storage failure still leaves the toggle in effect for this session.
    /// </summary>
    private async Task ToggleNav()
    {
        _navOpen = !_navOpen;
        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", _navStorageKey, _navOpen.ToString().ToLowerInvariant());
        }
        catch { }
    }

    /// <summary>
    /// Navigation happens only after LogoutAsync completes; an exception from it stops the method
    /// before the redirect.
    /// </summary>
    private async Task Logout()
    {
        _showProfileMenu = false;
        await Api.LogoutAsync();
        Navigation.NavigateTo("/login", forceLoad: false);
    }

    /// <summary>
    /// Used both by the sidebar profile button and by the first item of the profile menu; both
    /// close the menu first.
    /// </summary>
    private void GoToProfile()
    {
        _showProfileMenu = false;
        Navigation.NavigateTo("/profile", forceLoad: false);
    }

    private void ToggleProfileMenu()
    {
        _showProfileMenu = !_showProfileMenu;
    }

    /// <summary>
    /// Prefers the server alias, then the phone read from the token, then an em dash; before the
    /// status loads, the phone is shown.
    /// </summary>
    private string ProfileLine1()
    {
        // L'alias serveur (AccountAlias) fait foi ; le téléphone est un fallback
        // avant chargement ou hors-ligne. Jamais de faux "admin".
        if (!string.IsNullOrWhiteSpace(_status?.AccountAlias))
            return _status!.AccountAlias!;
        if (!string.IsNullOrEmpty(phone)) return phone;
        return "—";
    }

    /// <summary>
    /// Shows the phone even when ProfileLine1 already shows it because no alias is set.
    /// </summary>
    private string ProfileLine2()
    {
        // Sous la pastille on doit au moins montrer le téléphone quand l'alias
        // (sa première ligne) est utilisé.
        if (!string.IsNullOrEmpty(phone)) return phone;
        return "";
    }

    /// <summary>
    /// With an alias, uses the first letters of its first two parts split on '.', '_', '-' or space
    /// ("jean.dupont" gives "JD"), else its first two characters ("ab" gives "AB"), else the single
    /// character. With no alias, uses the last two digits of the phone ("+00 12 34" gives "34"),
    /// then its first two characters, then "?".
    /// </summary>
    private string ProfileInitials()
    {
        var alias = _status?.AccountAlias ?? "";
        if (!string.IsNullOrWhiteSpace(alias))
        {
            var parts = alias.Split(new[] { '.', '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0)
                return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
            if (alias.Length >= 2) return alias.Substring(0, 2).ToUpperInvariant();
            return alias.ToUpperInvariant();
        }
        // fallback sur le téléphone : les 2 derniers chiffres
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length >= 2) return digits[^2..];
        if (!string.IsNullOrEmpty(phone) && phone.Length >= 2) return phone.Substring(0, 2).ToUpperInvariant();
        return "?";
    }

    /// <summary>
    /// Converts to local time; an item from today shows "14:05", one from yesterday "Hier 14:05",
    /// anything older "03/02 14:05".
    /// </summary>
    private static string FormatTime(DateTime dt)
    {
        var local = dt.ToLocalTime();
        var now = DateTime.Now;
        if (local.Date == now.Date)
            return local.ToString("HH:mm");
        if (local.Date == now.Date.AddDays(-1))
            return "Hier " + local.ToString("HH:mm");
        return local.ToString("dd/MM HH:mm");
    }

    /// <summary>
    /// Path relative to the app base without query, fragment or trailing slash; for example
    /// "onboarding/trial/?x=1" becomes "onboarding/trial". The app root gives "".
    /// </summary>
    private string CurrentPath
    {
        get
        {
            var p = Navigation.ToBaseRelativePath(Navigation.Uri);
            var q = p.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) p = p[..q];
            return p.TrimEnd('/');
        }
    }

    /// <summary>
    /// The app root and "landing" are both treated as the landing page.
    /// </summary>
    private bool IsLandingPage()
    {
        var p = CurrentPath;
        return p == "" || p == "landing";
    }

    // Pages publiques plein écran : landing Web, login, onboarding, activation.
    private bool IsPublicPage()
    {
        var path = CurrentPath;
        if (path == "" || path == "landing")
            return !PlatformInfo.IsDesktop;
        foreach (var route in PublicRoutes)
            if (path == route || path.EndsWith("/" + route))
                return true;
        if (path == "app" || path.EndsWith("/app"))
            return true;
        return false;
    }

    /// <summary>
    /// Decodes the JWT payload without checking its signature and compares exp with the current UTC
    /// time. A token without three parts, or one that fails to decode or parse, counts as expired;
    /// a payload without a numeric exp counts as not expired.
    /// </summary>
    private static bool IsTokenExpired(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return true;
            // Base64url uses '-' and '_' and omits padding; the standard decoder needs '+' and '/'
            // and a length that is a multiple of 4, so for example a 22-character segment gets
            // "==" added.
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            var padLen = base64.Length % 4;
            if (padLen > 0) base64 += new string('=', 4 - padLen);
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var claims = doc.RootElement;
            if (claims.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var unix))
                return DateTimeOffset.FromUnixTimeSeconds(unix) <= DateTimeOffset.UtcNow;
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// Reads the mobile-phone claim from the JWT payload with the same decoding as IsTokenExpired.
    /// It returns an em dash when the token cannot be split or decoded or has no such claim, and ""
    /// when the claim is present but null.
    /// </summary>
    private string ExtractPhone(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return "—";
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            var padLen = base64.Length % 4;
            if (padLen > 0) base64 += new string('=', 4 - padLen);
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(
                   "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone", out var phoneElem)
                ? phoneElem.GetString() ?? "" : "—";
        }
        catch { return "—"; }
    }
}
