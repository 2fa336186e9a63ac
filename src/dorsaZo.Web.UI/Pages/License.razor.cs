/*
 * Renders the /license page and keeps it in step with the server's subscription status. On
 * initialization it hooks refresh and payment-confirmed events, starts SignalR, fetches public
 * pricing once and then the subscription status. Many small label and predicate helpers read that
 * status DTO and the pricing while the render tree is built. The render picks one of two layouts
 * from the account licence: a MobileCloud offer card with a Desktop upsell, or a Desktop licence
 * card with state banners, upgrade options and an optional takeover alert. Reloads come from the
 * retry button, a buy dialog closed without cancelling, refresh scopes and payment events, while
 * VerifyNow can replace the status, flag a lock conflict or redirect to device linking.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages;

/// <summary>
/// Routable at /license. The page implements IDisposable so Dispose can detach the event handlers
/// that OnInitializedAsync attaches.
/// </summary>
[Route("/license")]
public class License : ComponentBase, IDisposable
{
    /// <summary>
    /// True while VerifyNow is awaiting the server. It disables the header button and switches its
    /// label. It also makes a second call return at once, so overlapping verifications cannot race
    /// on status and the flags.
    /// </summary>
    private bool verifying;

    /// <summary>
    /// Builds the whole page on each render from the fields below, so a change to status, error,
    /// loading, verifying or the two flags shows only after StateHasChanged. The integer in each
    /// builder call is a Blazor sequence number that the diff uses to match frames between renders.
    /// They are fixed constants in source order, so an added frame needs a number of its own.
    /// Layout: a header row, then either a progress bar or the optional error card followed by the
    /// MobileCloud or the Desktop layout.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The header row has the title on the left and the verify button on the right. It is drawn
        // in every state, including while loading, so a verification can start before the first
        // status has arrived.
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "style", "display:flex;align-items:center;justify-content:space-between;gap:10px;margin-bottom:16px;");
        __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(3);
        __builder.AddComponentParameter(4, "Size", TextSize.Size400);
        __builder.AddComponentParameter(5, "Weight", TextWeight.Semibold);
        __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(7, "Licence");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(8, "\r\n        ");
        __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(9);
        __builder.AddComponentParameter(10, "Appearance", ButtonAppearance.Outline);
        // Calls VerifyNow, which goes through Api.VerifyNowAsync and can set the takeover and
        // offline flags. The retry button in the error card only calls LoadAsync.
        __builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyNow));
        // Bound to verifying so the button is greyed during a check. VerifyNow also tests the flag
        // itself, which covers a click that lands before the disabled state has rendered.
        __builder.AddComponentParameter(12, "Disabled", verifying);
        __builder.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(14, verifying ? "Vérification en cours…" : "Vérifier maintenant");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        // loading starts true and only LoadAsync clears it. Until the first status attempt
        // finishes, successfully or not, the progress bar replaces all content below the header.
        if (loading)
        {
            // A bare progress bar with no parameters. The error card, both layouts and the
            // takeover card are all skipped while it shows.
            __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentProgressBar>(15);
            __builder.CloseComponent();
        }
        else
        {

            // The error card is drawn above the normal content, not instead of it. A failed reload
            // keeps the previous status, so the last known licence stays visible beneath the
            // message. If the very first load fails, status is null: IsMobileCloudAccount is
            // false, so the Desktop layout shows with its no-offer banner.
            if (error != null)
            {
                __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentCard>(16);
                __builder.AddComponentParameter(17, "Padding", "pa-3 ");
                __builder.AddComponentParameter(18, "Style", "background:#FCEBEB;margin-bottom:16px;");
                __builder.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(20);
                    __builder2.AddComponentParameter(21, "Orientation", Orientation.Vertical);
                    __builder2.AddComponentParameter(22, "VerticalGap", "8px");
                    __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(24);
                        __builder3.AddComponentParameter(25, "Weight", TextWeight.Semibold);
                        __builder3.AddComponentParameter(26, "Size", TextSize.Size200);
                        __builder3.AddComponentParameter(27, "Style", "color:#A32D2D;");
                        __builder3.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(29, "\r\n                        Impossible de charger l\'état de votre licence\r\n                    ");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(30, "\r\n                    ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(31);
                        __builder3.AddComponentParameter(32, "Size", TextSize.Size200);
                        __builder3.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            // Shows the message the last failing call stored: LoadAsync's fixed
                            // connection text, or the server message that VerifyNowAsync returned.
                            __builder4.AddContent(34, error);
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(35, "\r\n                    ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(36);
                        __builder3.AddComponentParameter(37, "Appearance", ButtonAppearance.Outline);
                        // Retry only fetches the subscription status again. Pricing is not
                        // requested again, and loading is not set back to true, so the current
                        // content stays on screen during the call.
                        __builder3.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                        __builder3.AddComponentParameter(39, "Style", "align-self:flex-start;");
                        __builder3.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(41, "\r\n                        Réessayer\r\n                    ");
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
            }

            // ===== Offre MobileCloud =====
            if (IsMobileCloudAccount())
            {
                // Carte offre MobileCloud — badge statut
                __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentCard>(42);
                // MobileCloud layout, chosen when the base kind of the account licence is
                // MobileCloud. It reads acc, the account licence, for name, badges, period and
                // next payment. Only the trial countdown also consults the desktop licence.
                __builder.AddComponentParameter(43, "Padding", "pa-3 ");
                __builder.AddComponentParameter(44, "Style", "margin-bottom:16px;");
                __builder.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(46);
                    __builder2.AddComponentParameter(47, "Orientation", Orientation.Vertical);
                    __builder2.AddComponentParameter(48, "VerticalGap", "12px");
                    __builder2.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        // Titre offre + badge statut
                        __builder3.OpenElement(50, "div");
                        // Title row: the offer name sits on the left and the status badges on the
                        // right, pushed apart by flexbox space-between.
                        __builder3.AddAttribute(51, "style", "display:flex;align-items:center;justify-content:space-between;gap:10px;");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(52);
                        __builder3.AddComponentParameter(53, "Orientation", Orientation.Horizontal);
                        __builder3.AddComponentParameter(54, "VerticalAlignment", VerticalAlignment.Center);
                        __builder3.AddComponentParameter(55, "HorizontalGap", "4");
                        __builder3.AddAttribute(56, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Phone>>(57);
                            __builder4.AddComponentParameter(58, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Phone());
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(59, "\r\n                            ");
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(60);
                            __builder4.AddComponentParameter(61, "Weight", TextWeight.Semibold);
                            __builder4.AddComponentParameter(62, "Size", TextSize.Size300);
                            __builder4.AddComponentParameter(63, "Style", "white-space:nowrap;");
                            __builder4.AddAttribute(64, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                // The display name comes from acc.LicenseKind through
                                // LicenseProducts.DisplayName. The literal MobileCloud is the
                                // fallback when the kind is null.
                                __builder5.AddContent(65, MobileCloudOfferName());
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(66, "\r\n                        ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(67);
                        __builder3.AddComponentParameter(68, "Orientation", Orientation.Horizontal);
                        __builder3.AddComponentParameter(69, "VerticalAlignment", VerticalAlignment.Center);
                        __builder3.AddComponentParameter(70, "HorizontalGap", "4");
                        __builder3.AddAttribute(71, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentBadge>(72);
                            __builder4.AddComponentParameter(73, "Appearance", BadgeAppearance.Filled);
                            // Badge colour and badge text come from two parallel switches on
                            // acc.Status. A new status value needs to be added to both helpers to
                            // keep the colour and the label consistent.
                            __builder4.AddComponentParameter(74, "Color", MobileCloudBadgeColor());
                            __builder4.AddComponentParameter(75, "Style", "white-space:nowrap;flex-shrink:0;");
                            __builder4.AddAttribute(76, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.AddContent(77, MobileCloudBadgeText());
                            }
                            ));
                            __builder4.CloseComponent();
                            // A second, warning-coloured badge appears only for a trial account
                            // licence. The property pattern is false when acc is null, so no
                            // separate null check is needed.
                            if (acc is { IsTrial: true })
                            {
                                __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentBadge>(78);
                                __builder4.AddComponentParameter(79, "Appearance", BadgeAppearance.Filled);
                                __builder4.AddComponentParameter(80, "Color", BadgeColor.Warning);
                                __builder4.AddComponentParameter(81, "Style", "white-space:nowrap;flex-shrink:0;");
                                __builder4.AddAttribute(82, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                                {
                                    // The trial badge text is delegated to
                                    // HeaderLicenseBadge.TrialLabel with the account licence, so
                                    // the wording matches what that helper produces.
                                    __builder5.AddContent(83, Services.HeaderLicenseBadge.TrialLabel(acc));
                                }
                                ));
                                __builder4.CloseComponent();
                            }
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        // Message trial restant
                        if (acc is { IsTrial: true })
                        {
                            // Trial banner under the title row, shown under the same acc.IsTrial
                            // condition as the trial badge. Its remaining count comes from
                            // TrialRemainingLabel, which prefers the desktop sales counters over
                            // dates.
                            __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentMessageBar>(84);
                            __builder3.AddComponentParameter(85, "Intent", MessageBarIntent.Info);
                            __builder3.AddAttribute(86, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                            {
                                __builder4.AddMarkupContent(87, "\r\n                            Essai gratuit en cours — ");
                                __builder4.AddContent(88, TrialRemainingLabel());
                                __builder4.AddMarkupContent(89, ".\r\n                        ");
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                        // Tuiles — Période + Prochain paiement + Appareil
                        __builder3.OpenElement(90, "div");
                        // Three grey tiles follow, each built the same way from a small caption
                        // and a bold value. Only the value expressions differ: period label, next
                        // payment and device count.
                        __builder3.AddAttribute(91, "style", "background:#f5f5f5;border-radius:8px;padding:10px 12px;");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(92);
                        __builder3.AddComponentParameter(93, "Size", TextSize.Size200);
                        __builder3.AddComponentParameter(94, "Style", "color:#666;display:block;");
                        __builder3.AddAttribute(95, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(96, "\r\n                            Période en cours\r\n                        ");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(97, "\r\n                        ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(98);
                        __builder3.AddComponentParameter(99, "Weight", TextWeight.Semibold);
                        __builder3.AddComponentParameter(100, "Size", TextSize.Size300);
                        __builder3.AddComponentParameter(101, "Style", "margin-top:2px;display:block;");
                        __builder3.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            // The period text comes from MobileCloudPeriodLabel: the trial end
                            // date first, else the current period end, else the no-end label.
                            __builder4.AddContent(103, MobileCloudPeriodLabel());
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();

                        __builder3.AddMarkupContent(104, "\r\n\r\n                    ");
                        __builder3.OpenElement(105, "div");
                        __builder3.AddAttribute(106, "style", "background:#f5f5f5;border-radius:8px;padding:10px 12px;");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(107);
                        __builder3.AddComponentParameter(108, "Size", TextSize.Size200);
                        __builder3.AddComponentParameter(109, "Style", "color:#666;display:block;");
                        __builder3.AddAttribute(110, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(111, "\r\n                            Prochain paiement\r\n                        ");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(112, "\r\n                        ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(113);
                        __builder3.AddComponentParameter(114, "Weight", TextWeight.Semibold);
                        __builder3.AddComponentParameter(115, "Size", TextSize.Size300);
                        __builder3.AddComponentParameter(116, "Style", "margin-top:2px;display:block;");
                        __builder3.AddAttribute(117, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            // Only a positive amount is shown. A missing account licence, a null
                            // amount or zero all give a dash. Example: 25000 is printed with N0,
                            // meaning no decimals and current-culture grouping, followed by Ar.
                            __builder4.AddContent(118, acc?.NextPaymentAmount is { } np && np > 0 ? $"{np:N0} Ar" : "—");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();

                        __builder3.AddMarkupContent(119, "\r\n\r\n                    ");
                        __builder3.OpenElement(120, "div");
                        __builder3.AddAttribute(121, "style", "background:#f5f5f5;border-radius:8px;padding:10px 12px;");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(122);
                        __builder3.AddComponentParameter(123, "Size", TextSize.Size200);
                        __builder3.AddComponentParameter(124, "Style", "color:#666;display:block;");
                        __builder3.AddAttribute(125, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(126, "\r\n                            Appareil lié\r\n                        ");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(127, "\r\n                        ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(128);
                        __builder3.AddComponentParameter(129, "Weight", TextWeight.Semibold);
                        __builder3.AddComponentParameter(130, "Size", TextSize.Size300);
                        __builder3.AddComponentParameter(131, "Style", "margin-top:2px;display:block;");
                        __builder3.AddAttribute(132, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            // Same DevicesLabel as the phone tile of the Desktop layout, so both
                            // layouts read ActiveDeviceCount and MaxDevices from the subscription
                            // status.
                            __builder4.AddContent(133, DevicesLabel());
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();

                        __builder3.AddMarkupContent(134, "\r\n\r\n                    ");
                        __builder3.OpenElement(135, "div");
                        // The renewal block is separated from the tiles by a top border. Its stack
                        // holds a title, a description and the code button in that order.
                        __builder3.AddAttribute(136, "style", "border-top:1px solid #e0e0e0;padding-top:12px;");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(137);
                        __builder3.AddComponentParameter(138, "Orientation", Orientation.Vertical);
                        __builder3.AddComponentParameter(139, "VerticalGap", "8px");
                        __builder3.AddAttribute(140, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            // Ligne 1 — titre
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(141);
                            __builder4.AddComponentParameter(142, "Weight", TextWeight.Semibold);
                            __builder4.AddComponentParameter(143, "Size", TextSize.Size200);
                            __builder4.AddAttribute(144, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.AddContent(145, "Renouveler la licence");
                            }
                            ));
                            __builder4.CloseComponent();

                            // Ligne 2 — description
                            __builder4.AddMarkupContent(146, "\r\n                            ");
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(147);
                            __builder4.AddComponentParameter(148, "Size", TextSize.Size200);
                            __builder4.AddComponentParameter(149, "Style", "color:#666;");
                            __builder4.AddAttribute(150, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.AddMarkupContent(151, "\r\n                                Achetez un code de renouvellement en boutique, puis saisissez-le\r\n                                (format XXXX-XXXX-XXXX).\r\n                            ");
                            }
                            ));
                            __builder4.CloseComponent();

                            // Ligne 3 — bouton
                            __builder4.AddMarkupContent(152, "\r\n                            ");
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(153);
                            __builder4.AddComponentParameter(154, "Appearance", ButtonAppearance.Outline);
                            // Opens the buy dialog with surface "web", whereas the Desktop layout
                            // passes "desktop". A close that is not cancelled reloads the status.
                            __builder4.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBuyDialogAsync("web")));
                            __builder4.AddComponentParameter(156, "Style", "align-self:flex-start;");
                            __builder4.AddAttribute(157, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.AddMarkupContent(158, "\r\n                                J\'ai un code\r\n                            ");
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();

                // Upsell Desktop
                __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentCard>(159);
                // Desktop upsell card, drawn right after the offer card and only in the
                // MobileCloud layout. Its two option cards share one shape and differ in the
                // product kind passed to DisplayName and PriceLine and in their description text.
                __builder.AddComponentParameter(160, "Padding", "pa-3 ");
                __builder.AddAttribute(161, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(162);
                    __builder2.AddComponentParameter(163, "Orientation", Orientation.Vertical);
                    __builder2.AddComponentParameter(164, "VerticalGap", "12px");
                    __builder2.AddAttribute(165, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        __builder3.OpenElement(166, "div");
                        __builder3.AddAttribute(167, "style", "display:flex;align-items:center;gap:8px;");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.RibbonStar>>(168);
                        __builder3.AddComponentParameter(169, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.RibbonStar());
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(170, "\r\n                        ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(171);
                        __builder3.AddComponentParameter(172, "Weight", TextWeight.Semibold);
                        __builder3.AddComponentParameter(173, "Size", TextSize.Size300);
                        __builder3.AddAttribute(174, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(175, "Passer à Desktop");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(176, "\r\n                    ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(177);
                        __builder3.AddComponentParameter(178, "Size", TextSize.Size200);
                        __builder3.AddComponentParameter(179, "Style", "color:#666;");
                        __builder3.AddAttribute(180, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(181, "\r\n                        Votre licence ");
                            // The product name in the sentence is resolved through
                            // LicenseProducts.DisplayName, so it follows whatever display name
                            // that helper maps MobileCloud to.
                            __builder4.AddContent(182, LicenseProducts.DisplayName("MobileCloud"));
                            __builder4.AddMarkupContent(183, " couvre un seul appareil. Passez à une licence Desktop\r\n                        pour relier plus d\'appareils, exporter et générer des rapports.\r\n                    ");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(184, "\r\n                    ");
                        __builder3.OpenElement(185, "div");
                        __builder3.AddAttribute(186, "style", "display:flex;gap:12px;flex-wrap:wrap;");
                        // flex:1 with min-width 240px inside a flex-wrap row lets the two offer
                        // cards sit side by side when there is room and stack when the width is
                        // narrow.
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentCard>(187);
                        __builder3.AddComponentParameter(188, "Padding", "pa-3 ");
                        __builder3.AddComponentParameter(189, "Style", "flex:1;min-width:240px;");
                        __builder3.AddAttribute(190, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(191);
                            __builder4.AddComponentParameter(192, "Orientation", Orientation.Vertical);
                            __builder4.AddComponentParameter(193, "VerticalGap", "8px");
                            __builder4.AddAttribute(194, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(195);
                                __builder5.AddComponentParameter(196, "Weight", TextWeight.Semibold);
                                __builder5.AddComponentParameter(197, "Size", TextSize.Size300);
                                __builder5.AddAttribute(198, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddContent(199, LicenseProducts.DisplayName("DesktopLocal"));
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(200, "\r\n                                ");
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(201);
                                __builder5.AddComponentParameter(202, "Size", TextSize.Size500);
                                __builder5.AddComponentParameter(203, "Weight", TextWeight.Bold);
                                __builder5.AddAttribute(204, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    // Price line for the DesktopLocal catalogue entry. It shows an
                                    // ellipsis when pricing has not loaded or holds no such kind.
                                    __builder6.AddContent(205, PriceLine("DesktopLocal"));
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(206, "\r\n                                ");
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(207);
                                __builder5.AddComponentParameter(208, "Size", TextSize.Size200);
                                __builder5.AddComponentParameter(209, "Style", "color:#666;");
                                __builder5.AddAttribute(210, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddMarkupContent(211, "\r\n                                    Poste Desktop complet : export, rapports, rôles, jusqu\'à 30 appareils liés.\r\n                                ");
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(212, "\r\n                                ");
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(213);
                                __builder5.AddComponentParameter(214, "Appearance", ButtonAppearance.Primary);
                                // Both Voir l'offre buttons go to the activation page through
                                // GoToActivate, not to the buy dialog.
                                __builder5.AddComponentParameter(215, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToActivate));
                                __builder5.AddAttribute(216, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddMarkupContent(217, "\r\n                                    Voir l\'offre\r\n                                ");
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(218, "\r\n                        ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentCard>(219);
                        __builder3.AddComponentParameter(220, "Padding", "pa-3 ");
                        __builder3.AddComponentParameter(221, "Style", "flex:1;min-width:240px;");
                        __builder3.AddAttribute(222, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(223);
                            __builder4.AddComponentParameter(224, "Orientation", Orientation.Vertical);
                            __builder4.AddComponentParameter(225, "VerticalGap", "8px");
                            __builder4.AddAttribute(226, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(227);
                                __builder5.AddComponentParameter(228, "Weight", TextWeight.Semibold);
                                __builder5.AddComponentParameter(229, "Size", TextSize.Size300);
                                __builder5.AddAttribute(230, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddContent(231, LicenseProducts.DisplayName("DesktopCloud"));
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(232, "\r\n                                ");
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(233);
                                __builder5.AddComponentParameter(234, "Size", TextSize.Size500);
                                __builder5.AddComponentParameter(235, "Weight", TextWeight.Bold);
                                __builder5.AddAttribute(236, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddContent(237, PriceLine("DesktopCloud"));
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(238, "\r\n                                ");
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(239);
                                __builder5.AddComponentParameter(240, "Size", TextSize.Size200);
                                __builder5.AddComponentParameter(241, "Style", "color:#666;");
                                __builder5.AddAttribute(242, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddMarkupContent(243, "\r\n                                    Poste Desktop complet avec sauvegarde cloud et restauration.\r\n                                ");
                                }
                                ));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(244, "\r\n                                ");
                                __builder5.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(245);
                                __builder5.AddComponentParameter(246, "Appearance", ButtonAppearance.Primary);
                                __builder5.AddComponentParameter(247, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToActivate));
                                __builder5.AddAttribute(248, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                                {
                                    __builder6.AddMarkupContent(249, "\r\n                                    Voir l\'offre\r\n                                ");
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
            }
            else
            {
            // Desktop layout, used whenever the account licence is not MobileCloud, including when
            // status is null. It contains the big licence card with tiles, at most one state
            // banner, one of four upgrade option sets, and the activation-code link.
            __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentCard>(250);
            __builder.AddComponentParameter(251, "Padding", "pa-3 ");
            __builder.AddComponentParameter(252, "Style", "margin-bottom:16px;");
            __builder.AddAttribute(253, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(254);
                __builder2.AddComponentParameter(255, "Orientation", Orientation.Vertical);
                __builder2.AddComponentParameter(256, "VerticalGap", "12px");
                __builder2.AddAttribute(257, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                //Ligne 1
                __builder3.OpenElement(258, "div");
                __builder3.AddAttribute(259, "class", "lic-row");
                // LicenseBigCard receives the whole status DTO, plus card pricing that
                // LicenseCardPricing.FromPublic rebuilds from the cached public pricing on each
                // render.
                __builder3.OpenComponent<dorsaZo.Web.UI.Components.LicenseBigCard>(260);
                __builder3.AddComponentParameter(261, "Status", status);
                __builder3.AddComponentParameter(262, "Pricing", dorsaZo.Web.UI.Services.LicenseCardPricing.FromPublic(_pricing));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(263, "\r\n                        ");
                // lic-tiles holds one or two tiles. The phone count is always present, followed by
                // the backup state or the last verification when the conditions below allow it.
                __builder3.OpenElement(264, "div");
                __builder3.AddAttribute(265, "class", "lic-tiles");
                __builder3.OpenElement(266, "div");
                __builder3.AddAttribute(267, "class", "lic-tile");
                __builder3.AddMarkupContent(268, "<small>Téléphones liés</small>\r\n                                ");
                __builder3.OpenElement(269, "b");
                // The linked-phone count goes through DevicesLabel, which falls back to 0 of 2
                // when status is absent.
                __builder3.AddContent(270, DevicesLabel());
                __builder3.CloseElement();
                __builder3.CloseElement();
                // The second tile depends on the desktop licence. A cloud base kind shows the
                // backup state. Another kind shows the issue time when one is set. A null desktop
                // shows no second tile at all.
                if (IsCloudBase())
                {
                    __builder3.OpenElement(271, "div");
                    __builder3.AddAttribute(272, "class", "lic-tile");
                    __builder3.AddMarkupContent(273, "<small>Sauvegarde cloud</small>\r\n                                    ");
                    __builder3.OpenElement(274, "b");
                    // The value turns green only when IsProtected holds, meaning a last backup
                    // time exists and IsCloudActive is true. The same test picks the wording in
                    // BackupLabel.
                    __builder3.AddAttribute(275, "style", IsProtected() ? "color:#0F6E56;" : "");
                    __builder3.AddContent(276, BackupLabel());
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else if (desktop != null)
                {
                    // IssuedAt is captured with a pattern, so the tile is drawn only when a value
                    // is present.
                    if (desktop.IssuedAt is { } issued)
                    {
                        __builder3.OpenElement(277, "div");
                        __builder3.AddAttribute(278, "class", "lic-tile");
                        __builder3.AddMarkupContent(279, "<small>Dernière vérification</small>\r\n                                    ");
                        __builder3.OpenElement(280, "b");
                        // Converted to local time and printed as day, abbreviated month name, year
                        // and 24-hour time, with the month name taken from the current culture.
                        __builder3.AddContent(281, issued.ToLocalTime().ToString("dd MMM yyyy HH:mm"));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                }
                __builder3.CloseElement();
                __builder3.CloseElement();
                //Ligne 2
                if (desktop == null)
                {
                    // With no desktop licence, the banner's text and intent depend on
                    // _cloudOffline, which only VerifyNow sets. After a verification that failed,
                    // the banner is a warning asking for a connection. Otherwise it is an
                    // informational no-offer notice.
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentMessageBar>(282);
                    __builder3.AddComponentParameter(283, "Intent", _cloudOffline ? MessageBarIntent.Warning : MessageBarIntent.Info);
                    __builder3.AddAttribute(284, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddContent(285, _cloudOffline ? "Connexion requise pour vérifier votre licence (vérification automatique au retour en ligne)." : "Aucune offre Desktop active sur ce poste.");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                else if (desktop.State == "warning")
                {
                    // The warning state counts down GraceDaysRemaining. The suffix adds s only
                    // above one, so 1 gives 1 jour, 3 gives 3 jours and 0 gives 0 jour.
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentMessageBar>(286);
                    __builder3.AddComponentParameter(287, "Intent", MessageBarIntent.Warning);
                    __builder3.AddAttribute(288, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddMarkupContent(289, "\r\n                            Connexion requise — votre offre sera bloquée dans\r\n                            ");
                        __builder4.AddContent(290, desktop.GraceDaysRemaining);
                        __builder4.AddContent(291, " jour");
                        __builder4.AddContent(292, desktop.GraceDaysRemaining > 1 ? "s" : "");
                        __builder4.AddMarkupContent(293, ".\r\n                            Connectez ce poste à Internet pour la renouveler.\r\n                        ");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                else if (desktop.State == "blocked")
                {
                    // Blocked and invalid both use the error intent, with different texts. Any
                    // other State value draws no banner here.
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentMessageBar>(294);
                    __builder3.AddComponentParameter(295, "Intent", MessageBarIntent.Error);
                    __builder3.AddAttribute(296, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddMarkupContent(297, "\r\n                            Offre suspendue : aucune connexion depuis trop longtemps.\r\n                            Connectez ce poste à Internet pour la réactiver.\r\n                        ");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                else if (desktop.State == "invalid")
                {
                    // Invalid is tested last in this chain. A desktop licence whose State matches
                    // none of warning, blocked or invalid reaches the upgrade options with no
                    // banner above them.
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentMessageBar>(298);
                    __builder3.AddComponentParameter(299, "Intent", MessageBarIntent.Error);
                    __builder3.AddAttribute(300, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddMarkupContent(301, "\r\n                            Licence non valide sur ce poste. Reconnectez-vous pour la renouveler.\r\n                        ");
                    }
                    ));
                    __builder3.CloseComponent();
                }

                // Upsells
                if (desktop is { IsTrial: true })
                {
                    // Upgrade options are chosen in this order: a trial desktop licence offers
                    // both the Lite purchase and DesktopCloud; a paid local licence offers only
                    // DesktopCloud; a paid cloud licence offers the annual switch. Anything else,
                    // including a null desktop, takes the last branch with both Lite and
                    // DesktopCloud. The first match wins, so a trial never reaches the paid
                    // branches.
                    __builder3.AddMarkupContent(302, "<div class=\"lic-sec\">Passer à une offre</div>\r\n                        ");
                    __builder3.OpenElement(303, "div");
                    __builder3.AddAttribute(304, "class", "lic-opt");
                    __builder3.OpenElement(305, "button");
                    __builder3.AddAttribute(306, "class", "lic-optrow pri");
                    // A plain HTML button receives its handler through an EventCallback bound to
                    // the onclick attribute. The lambda fixes the dialog surface to "desktop".
                    __builder3.AddAttribute(307, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBuyDialogAsync("desktop")));
                    __builder3.OpenElement(308, "span");
                    __builder3.AddAttribute(309, "class", "ic");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Desktop>>(310);
                    __builder3.AddComponentParameter(311, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Desktop());
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(312, "\r\n                                ");
                    __builder3.OpenElement(313, "span");
                    __builder3.AddMarkupContent(314, "<b>Acheter DesktopLite</b>");
                    __builder3.OpenElement(315, "span");
                    __builder3.AddContent(316, LitePriceLine());
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(317, "\r\n                                ");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight>>(318);
                    __builder3.AddComponentParameter(319, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight());
                    __builder3.AddComponentParameter(320, "Style", "margin-left:auto;color:#9a9e9e;");
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(321, "\r\n                            ");
                    __builder3.OpenElement(322, "button");
                    __builder3.AddAttribute(323, "class", "lic-optrow");
                    // Navigates in-app to the activation page with forceLoad false, so the Blazor
                    // router handles it without a full page load. replace is false, so the license
                    // page stays in the browser history.
                    __builder3.AddAttribute(324, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Nav.NavigateTo("/activate?from=license", forceLoad: false, replace: false)));
                    __builder3.OpenElement(325, "span");
                    __builder3.AddAttribute(326, "class", "ic");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Cloud>>(327);
                    __builder3.AddComponentParameter(328, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Cloud());
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(329, "\r\n                                ");
                    __builder3.OpenElement(330, "span");
                    __builder3.AddMarkupContent(331, "<b>Passer à DesktopCloud</b>");
                    __builder3.OpenElement(332, "span");
                    __builder3.AddContent(333, CloudFromLine());
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(334, "\r\n                                ");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight>>(335);
                    __builder3.AddComponentParameter(336, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight());
                    __builder3.AddComponentParameter(337, "Style", "margin-left:auto;color:#9a9e9e;");
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else if (IsLocalPaid())
                {
                    // Paid local licence: a single DesktopCloud row, without the pri class, so it
                    // is not styled as the primary option.
                    __builder3.AddMarkupContent(338, "<div class=\"lic-sec\">Passer à une offre</div>\r\n                        ");
                    __builder3.OpenElement(339, "div");
                    __builder3.AddAttribute(340, "class", "lic-opt");
                    __builder3.OpenElement(341, "button");
                    __builder3.AddAttribute(342, "class", "lic-optrow");
                    __builder3.AddAttribute(343, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Nav.NavigateTo("/activate?from=license", forceLoad: false, replace: false)));
                    __builder3.OpenElement(344, "span");
                    __builder3.AddAttribute(345, "class", "ic");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Cloud>>(346);
                    __builder3.AddComponentParameter(347, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Cloud());
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(348, "\r\n                                ");
                    __builder3.OpenElement(349, "span");
                    __builder3.AddMarkupContent(350, "<b>Passer à DesktopCloud</b>");
                    __builder3.OpenElement(351, "span");
                    __builder3.AddContent(352, CloudFromLine());
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(353, "\r\n                                ");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight>>(354);
                    __builder3.AddComponentParameter(355, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight());
                    __builder3.AddComponentParameter(356, "Style", "margin-left:auto;color:#9a9e9e;");
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else if (IsCloudActivePaid())
                {
                    // Paid cloud licence: a single highlighted annual row. Its badge and savings
                    // text come from DesktopOfferPricing, and it navigates to the activation page
                    // rather than opening the buy dialog.
                    __builder3.AddMarkupContent(357, "<div class=\"lic-sec\">Passer à une offre</div>\r\n                        ");
                    __builder3.OpenElement(358, "div");
                    __builder3.AddAttribute(359, "class", "lic-opt");
                    __builder3.OpenElement(360, "button");
                    __builder3.AddAttribute(361, "class", "lic-optrow pri");
                    __builder3.AddAttribute(362, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Nav.NavigateTo("/activate?from=license", forceLoad: false, replace: false)));
                    __builder3.OpenElement(363, "span");
                    __builder3.AddAttribute(364, "class", "ic");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.CalendarStar>>(365);
                    __builder3.AddComponentParameter(366, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.CalendarStar());
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(367, "\r\n                                ");
                    __builder3.OpenElement(368, "span");
                    __builder3.OpenElement(369, "b");
                    __builder3.AddMarkupContent(370, "Passer à l\'annuel ");
                    __builder3.AddContent(371, AnnualBadge());
                    __builder3.CloseElement();
                    __builder3.OpenElement(372, "span");
                    __builder3.AddContent(373, AnnualSavings());
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(374, "\r\n                                ");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight>>(375);
                    __builder3.AddComponentParameter(376, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight());
                    __builder3.AddComponentParameter(377, "Style", "margin-left:auto;color:#9a9e9e;");
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else
                {
                    // Fallback option set: the highlighted Lite purchase row, which opens the buy
                    // dialog, followed by the DesktopCloud row, which navigates to activation.
                    __builder3.AddMarkupContent(378, "<div class=\"lic-sec\">Passer à une offre</div>\r\n                        ");
                    __builder3.OpenElement(379, "div");
                    __builder3.AddAttribute(380, "class", "lic-opt");
                    __builder3.OpenElement(381, "button");
                    __builder3.AddAttribute(382, "class", "lic-optrow pri");
                    __builder3.AddAttribute(383, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBuyDialogAsync("desktop")));
                    __builder3.OpenElement(384, "span");
                    __builder3.AddAttribute(385, "class", "ic");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Desktop>>(386);
                    __builder3.AddComponentParameter(387, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Desktop());
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(388, "\r\n                                ");
                    __builder3.OpenElement(389, "span");
                    __builder3.AddMarkupContent(390, "<b>Acheter DesktopLite</b>");
                    __builder3.OpenElement(391, "span");
                    __builder3.AddContent(392, LitePriceLine());
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(393, "\r\n                                ");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight>>(394);
                    __builder3.AddComponentParameter(395, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight());
                    __builder3.AddComponentParameter(396, "Style", "margin-left:auto;color:#9a9e9e;");
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(397, "\r\n                            ");
                    __builder3.OpenElement(398, "button");
                    __builder3.AddAttribute(399, "class", "lic-optrow");
                    __builder3.AddAttribute(400, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Nav.NavigateTo("/activate?from=license", forceLoad: false, replace: false)));
                    __builder3.OpenElement(401, "span");
                    __builder3.AddAttribute(402, "class", "ic");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Cloud>>(403);
                    __builder3.AddComponentParameter(404, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Cloud());
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(405, "\r\n                                ");
                    __builder3.OpenElement(406, "span");
                    __builder3.AddMarkupContent(407, "<b>Passer à DesktopCloud</b>");
                    __builder3.OpenElement(408, "span");
                    __builder3.AddContent(409, CloudFromLine());
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(410, "\r\n                                ");
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight>>(411);
                    __builder3.AddComponentParameter(412, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ChevronRight());
                    __builder3.AddComponentParameter(413, "Style", "margin-left:auto;color:#9a9e9e;");
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                // The activation-code link is added after every option set, so the buy dialog is
                // reachable in all Desktop-layout states.
                __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentLink>(414);
                __builder3.AddComponentParameter(415, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBuyDialogAsync("desktop")));
                __builder3.AddAttribute(416, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(417, "J\'ai un code d\'activation");
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();

            // Carte alerte prise de poste
            if (_takeoverPending)
            {
                // Takeover alert, drawn only in the Desktop layout and only after VerifyNow saw a
                // lock conflict. The next VerifyNow clears the flag before calling the server.
                __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentCard>(418);
                __builder.AddComponentParameter(419, "Padding", "pa-3 ");
                __builder.AddComponentParameter(420, "Style", "background:#FDF6E3;margin-bottom:16px;");
                __builder.AddAttribute(421, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(422);
                    __builder2.AddComponentParameter(423, "Orientation", Orientation.Vertical);
                    __builder2.AddComponentParameter(424, "VerticalGap", "8px");
                    __builder2.AddAttribute(425, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(426);
                        __builder3.AddComponentParameter(427, "Size", TextSize.Size200);
                        __builder3.AddComponentParameter(428, "Style", "color:#6b4f00;");
                        __builder3.AddAttribute(429, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(430, "\r\n                        Un autre poste est actuellement actif pour ce compte cloud.\r\n                    ");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(431, "\r\n                    ");
                        __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(432);
                        __builder3.AddComponentParameter(433, "Appearance", ButtonAppearance.Outline);
                        // Sends the user to the link page with takeover=1 in the query string.
                        __builder3.AddComponentParameter(434, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToTakeover));
                        __builder3.AddComponentParameter(435, "Style", "width:100%;");
                        __builder3.AddAttribute(436, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.AddMarkupContent(437, "\r\n                        Remplacer le poste actif\r\n                    ");
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
            }  // fin if (_takeoverPending)
            }  // fin else (non-MobileCloud)
        } // fin else (loading)
        __builder.CloseElement();
    }
    /// <summary>
    /// Injected by Blazor before OnInitializedAsync runs. The default! initialisers silence
    /// nullable warnings because the framework sets these properties.
    /// </summary>
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private DataRefreshService Refresh { get; set; } = default!;
    [Inject] private SignalRService SignalR { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WebApiClient Api { get; set; } = default!;

    /// <summary>
    /// Starts true, so the first render shows only the header and the progress bar.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Set by VerifyNow when verification throws or ends with no status, no lock conflict and no
    /// link request. It is cleared on the other outcomes. LoadAsync never changes it.
    /// </summary>
    private bool _cloudOffline;
    /// <summary>
    /// Set only on a lock conflict reported by VerifyNow, and reset at the start of each
    /// verification.
    /// </summary>
    private bool _takeoverPending;
    /// <summary>
    /// Null means no error card. LoadAsync clears it on success; VerifyNow clears or sets it
    /// depending on the outcome.
    /// </summary>
    private string? error;
    /// <summary>
    /// Last subscription status that was loaded or verified successfully. A failed load keeps the
    /// previous value. The derived helpers below read from it.
    /// </summary>
    private SubscriptionStatusDto? status;
    /// <summary>
    /// Public catalogue fetched once during initialization. LoadAsync never refreshes it.
    /// </summary>
    private PublicPricingDto? _pricing;

    /// <summary>
    /// Shortcut to the desktop licence part of the status. It is null when status or its desktop
    /// entry is null.
    /// </summary>
    private LicenseStatusDto? desktop => status?.DesktopLicenseStatus;

    // Helper : l'offre compte est-elle MobileCloud ?
    private AccountLicenseDto? acc => status?.AccountLicense;
    /// <summary>
    /// A null LicenseKind is passed to BaseKind as an empty string, so BaseKind never receives
    /// null. A null acc gives false, which selects the Desktop layout.
    /// </summary>
    private bool IsMobileCloudAccount()
        => acc != null && LicenseProducts.BaseKind(acc.LicenseKind ?? "") == "MobileCloud";

    /// <summary>
    /// Subscribes to both events before any awaited call, so an update that arrives during the
    /// initial loads still triggers LoadAsync. A failed SignalR start is swallowed, so pricing and
    /// status still load. Pricing is awaited before LoadAsync, so loading stays true until both
    /// calls have run.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Temps réel : refresh sur invalidation SignalR et paiement confirmé.
        Refresh.RefreshRequested += OnDataChanged;
        SignalR.PaymentConfirmed += OnPaymentConfirmed;
        try { await SignalR.StartAsync(); }
        catch { }
        // Prix réels du catalogue pour les cartes licence.
        _pricing = await Api.GetPublicPricingAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Fetches the subscription status and always ends with loading false and a re-render, even
    /// after a failure. Any exception is caught and replaced by a fixed connection message, while
    /// status keeps its previous value.
    /// </summary>
    private async Task LoadAsync()
    {
        // error is cleared only after the await succeeds, so an earlier error stays visible until
        // a status actually arrives.
        try { status = await Api.GetSubscriptionStatusAsync(); error = null; }
        catch { error = "Connexion au serveur impossible. Vérifiez votre connexion Internet, puis réessayez."; }
        loading = false;
        // InvokeAsync runs StateHasChanged on the renderer's dispatcher. This lets the method be
        // awaited from the SignalR and refresh event handlers as well as from UI events.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs a verification through Api.VerifyNowAsync and maps its four-part result onto page
    /// state. The outcomes are checked in priority order: a returned status wins, then a lock
    /// conflict, then a link request, and anything else counts as offline. Every path ends in the
    /// finally block, which releases verifying and re-renders.
    /// </summary>
    private async Task VerifyNow()
    {
        if (verifying) return;
        verifying = true;
        // Clearing the takeover flag first removes an earlier conflict card while the new check
        // runs. The card only returns if the server reports a conflict again.
        _takeoverPending = false;
        // Re-renders before the await so the disabled button and the in-progress label appear
        // during the call.
        await InvokeAsync(StateHasChanged);
        try
        {
            // The four values are deconstructed from the returned tuple and tested in order below.
            // lockConflict may be null, hence the null-conditional comparison with true.
            var (statusDto, verifyError, lockConflict, needsLink) = await Api.VerifyNowAsync();
            if (statusDto != null)
            {
                // A verified status replaces the stored one, and the offline flag and error are
                // cleared, so the banners are recomputed from the new status on the next render.
                status = statusDto;
                _cloudOffline = false;
                error = null;
            }
            else if (lockConflict?.LockConflict == true)
            {
                // status is left unchanged; only the takeover card is raised, and any error card
                // is removed.
                _takeoverPending = true;
                _cloudOffline = false;
                error = null;
            }
            else if (needsLink)
            {
                _cloudOffline = false;
                error = null;
                // Navigates to the link page; nothing is stored from this result.
                Nav.NavigateTo("/license/link", false);
            }
            else
            {
                _cloudOffline = true;
                // The server-provided message is preferred, and null falls back to the generic
                // connection text. Setting _cloudOffline switches the no-offer banner to its
                // warning wording.
                error = verifyError ?? "Connexion au serveur impossible. Vérifiez votre connexion Internet, puis réessayez.";
            }
        }
        catch
        {
            // An exception from the API call is handled like the offline outcome, with the generic
            // message.
            _cloudOffline = true;
            error = "Connexion au serveur impossible. Vérifiez votre connexion Internet, puis réessayez.";
        }
        finally
        {
            // Runs after every outcome, including the navigation branch, so the button is always
            // re-enabled.
            verifying = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    // Changement licence ou devices → recharger le statut licence.
    private async Task OnDataChanged(string[] scopes)
    {
        // Reloads only for the scopes all, license and devices; other scopes and an empty array
        // are ignored. Example: ["sales","devices"] triggers a reload, ["sales"] does not.
        if (!scopes.Any(s => s is "all" or "license" or "devices")) return;
        await LoadAsync();
    }

    // « Paiement reçu » SignalR → nouveau statut licence.
    private async Task OnPaymentConfirmed() => await LoadAsync();

    /// <summary>
    /// Removes the handlers that OnInitializedAsync added, so the services stop calling into this
    /// page once it is disposed.
    /// </summary>
    public void Dispose()
    {
        Refresh.RefreshRequested -= OnDataChanged;
        SignalR.PaymentConfirmed -= OnPaymentConfirmed;
    }

    /// <summary>
    /// True when the overall subscription status is active, grace or trial, or when HasCloudLicense
    /// finds a DesktopCloud account licence in one of those states. A null status fails both tests
    /// and gives false.
    /// </summary>
    private bool IsCloudActive() =>
        status?.Status is "active" or "grace" or "trial" || HasCloudLicense();

    // Offre cloud (DesktopCloud) côté compte, en essai, active ou en grâce.
    private bool HasCloudLicense() =>
        status?.AccountLicense is { } acc
        && LicenseProducts.BaseKind(acc.LicenseKind ?? "") == "DesktopCloud"
        && acc.Status is "trial" or "active" or "grace";

    /// <summary>
    /// Both base checks compare the value returned by LicenseProducts.BaseKind for the desktop
    /// licence kind, not LicenseKind itself. A null desktop gives false.
    /// </summary>
    private bool IsCloudBase() =>
        desktop != null && LicenseProducts.BaseKind(desktop.LicenseKind ?? "") == "DesktopCloud";

    private bool IsLocalBase() =>
        desktop != null && LicenseProducts.BaseKind(desktop.LicenseKind ?? "") == "DesktopLocal";

    /// <summary>Offre locale payée active (ni essai ni cloud).</summary>
    private bool IsLocalPaid() => IsLocalBase() && desktop is { IsTrial: false, LicenseStatus: "active" };
    /// <summary>Offre cloud payée active.</summary>
    private bool IsCloudActivePaid() => IsCloudBase() && desktop is { IsTrial: false, LicenseStatus: "active" };

    /// <summary>
    /// The ! operators rely on IsProtected, which is true only when status and LastBackupAt are
    /// non-null. The backup time is then shown relative to now through RelTime.
    /// </summary>
    private string BackupLabel()
        => IsProtected()
            ? $"Protégée · {RelTime(status!.LastBackupAt!.Value)}"
            : "Non protégée";

    /// <summary>
    /// Formats a timestamp relative to now in French and falls back to an absolute local date after
    /// a day.
    /// </summary>
    private static string RelTime(DateTime dt)
    {
        // An Unspecified kind is treated as UTC rather than local, Local values are converted, and
        // UTC values pass through unchanged.
        var utc = dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();
        var ago = DateTime.UtcNow - utc;
        // Thresholds: under a minute, then under an hour in whole minutes, then under a day in
        // whole hours. Example: 90 seconds ago gives il y a 1 min; 125 minutes ago is about 2.08
        // hours and gives il y a 2h. A future time has negative elapsed minutes and so reads à
        // l'instant.
        if (ago.TotalMinutes < 1) return "à l'instant";
        if (ago.TotalMinutes < 60) return $"il y a {(int)ago.TotalMinutes} min";
        if (ago.TotalHours < 24) return $"il y a {(int)ago.TotalHours}h";
        // At 24 hours or more, the timestamp is converted back to local time and shown with the
        // same day, month, year and time pattern as the last-verification tile.
        return utc.ToLocalTime().ToString("dd MMM yyyy HH:mm");
    }

    /// <summary>
    /// Price text for the Lite purchase row, read from the DesktopLocal entry. Missing pricing, a
    /// missing entry or a zero amount all give an ellipsis, whereas PriceLine would print a zero
    /// amount.
    /// </summary>
    private string LitePriceLine()
    {
        var p = PriceFor("DesktopLocal");
        return p is { Amount: > 0 } ? $"{p.Amount:N0} Ar, paiement unique" : "…";
    }

    /// <summary>
    /// Prefixes the PriceLine text for DesktopCloud, so the period word follows that entry's Period
    /// value.
    /// </summary>
    private string CloudFromLine()
        => $"À partir de {PriceLine("DesktopCloud")}";

    /// <summary>
    /// Returns an empty string when DesktopOfferPricing has no badge, so the annual row then shows
    /// no badge text after its title.
    /// </summary>
    private string AnnualBadge()
        => Services.DesktopOfferPricing.YearlyDiscountBadge(_pricing) ?? "";

    /// <summary>
    /// Falls back to the price line of the DesktopCloudYearly entry when DesktopOfferPricing
    /// returns no savings line.
    /// </summary>
    private string AnnualSavings()
        => Services.DesktopOfferPricing.YearlySavingsLine(_pricing)
           ?? PriceLine("DesktopCloudYearly");

    /// <summary>Dialog achat intégré (prix publics) — Desktop ou web.</summary>
    private async Task OpenBuyDialogAsync(string surface)
    {
        // The dialog receives the surface string as its Surface parameter.
        var result = await Dialog.ShowDialogAsync<BuyDialog>(o => o.Parameters.Add("Surface", surface));
        // A cancelled dialog skips the reload; any other close reloads the status.
        if (result.Cancelled) return;
        await LoadAsync();
    }

    /// <summary>
    /// Requires both a recorded last backup and an active cloud according to IsCloudActive. A
    /// backup time alone is not enough.
    /// </summary>
    private bool IsProtected() => status?.LastBackupAt != null && IsCloudActive();

    /// <summary>
    /// Counts sales when the desktop licence reports both sales counters and a positive limit.
    /// Otherwise it counts the days until the first available end date.
    /// </summary>
    private string TrialRemainingLabel()
    {
        if (desktop?.TrialSalesUsed is { } used && desktop?.TrialSalesLimit is { } limit && limit > 0)
        {
            // Clamped at zero, so overuse never shows a negative count. Example: limit 50 and used
            // 48 give 2 ventes restantes; used 55 gives 0 vente restante.
            var left = Math.Max(0, limit - used);
            return $"{left} vente{(left > 1 ? "s" : "")} restante{(left > 1 ? "s" : "")}";
        }
        // End date priority: account trial end first, then desktop trial end, then desktop expiry.
        var end = acc?.TrialEndsAt ?? (desktop?.TrialEndsAt ?? desktop?.ExpiresAt);
        // Ceiling rounds partial days up, then the result is clamped at zero. Example: 1.2 days
        // left gives 2 jours restants, 0.3 gives 1 jour restant, and a past end or no end at all
        // gives 0 jour restant.
        var days = end.HasValue ? Math.Max(0, (int)Math.Ceiling((end.Value - DateTime.UtcNow).TotalDays)) : 0;
        return $"{days} jour{(days > 1 ? "s" : "")} restant{(days > 1 ? "s" : "")}";
    }

    private bool IsLastBackupStale()
    {
        if (status?.LastBackupAt == null) return false;
        return DateTime.UtcNow - status.LastBackupAt.Value > TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Defaults to 0 active devices and a maximum of 2 when status or its counts are null. The
    /// plural is used only above one: 1/2 reads singular, 3/30 reads plural, and 0 also reads
    /// singular.
    /// </summary>
    private string DevicesLabel()
    {
        var active = status?.ActiveDeviceCount ?? 0;
        var max = status?.MaxDevices ?? 2;
        var s = active > 1 ? "s" : "";
        return $"{active}/{max} appareil{s} lié{s}";
    }

    // Libellé de l'offre pour MobileCloud (depuis acc.LicenseKind)
    private string MobileCloudOfferName()
        => acc?.LicenseKind is { } k ? LicenseProducts.DisplayName(k) : "MobileCloud";

    /// <summary>
    /// A null acc, or any status other than trial, active or grace, gets the danger colour.
    /// </summary>
    private BadgeColor MobileCloudBadgeColor()
        => acc?.Status switch
        {
            "trial" or "active" => BadgeColor.Success,
            "grace" => BadgeColor.Warning,
            _ => BadgeColor.Danger  // expired, unknown
        };

    /// <summary>
    /// Pairs with MobileCloudBadgeColor. Expired and unknown statuses share the danger colour but
    /// get different labels, and a null acc reads Inactive.
    /// </summary>
    private string MobileCloudBadgeText()
        => acc?.Status switch
        {
            "trial" => "Essai",
            "active" => "Active",
            "grace" => "Grâce",
            "expired" => "Expirée",
            _ => "Inactive"
        };

    /// <summary>
    /// A trial with a TrialEndsAt value wins; a trial without one falls through to
    /// CurrentPeriodEndsAt. ToLocalTime treats an Unspecified kind as UTC, and the date is shown as
    /// day/month/year.
    /// </summary>
    private string MobileCloudPeriodLabel()
    {
        if (acc is null) return "—";
        if (acc.IsTrial && acc.TrialEndsAt is { } te)
            return $"Essai — expire le {te.ToLocalTime():dd/MM/yyyy}";
        if (acc.CurrentPeriodEndsAt is { } pe)
            return $"Jusqu'au {pe.ToLocalTime():dd/MM/yyyy}";
        return "Sans fin de période";
    }

    /// <summary>
    /// Returns the first catalogue entry whose Kind matches exactly, so duplicate kinds resolve to
    /// the first. It returns null when pricing is not loaded or no entry matches.
    /// </summary>
    private PublicLicensePriceDto? PriceFor(string kind)
        => _pricing?.Licenses.FirstOrDefault(l => l.Kind == kind);

    /// <summary>
    /// Period words: monthly gives mois, yearly gives an, and any other value gives une fois. A
    /// missing entry gives an ellipsis. Example: 150000 monthly prints 150000 with culture
    /// grouping, followed by Ar / mois.
    /// </summary>
    private string PriceLine(string kind)
    {
        var p = PriceFor(kind);
        if (p == null) return "…";
        var period = p.Period switch { "monthly" => "mois", "yearly" => "an", _ => "une fois" };
        return $"{p.Amount:N0} Ar / {period}";
    }

    /// <summary>
    /// Uses the default NavigateTo options, which gives the same in-app navigation as the lambdas
    /// that pass forceLoad and replace as false explicitly.
    /// </summary>
    private void GoToActivate()
    {
        // Vers la page d'activation dédiée
        Nav.NavigateTo("/activate?from=license");
    }

    private void GoToBilling() => Nav.NavigateTo("/billing");

    /// <summary>
    /// Reached only from the takeover card.
    /// </summary>
    private void GoToTakeover() => Nav.NavigateTo("/license/link?takeover=1");
}
