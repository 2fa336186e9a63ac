/*
 * Renders the public landing page entirely in code through a hand-built render tree. The page has
 * a header with section links, a hero, a feature grid, a pricing section fed by the web API, an
 * FAQ and a footer, with a download overlay component placed last inside the same root div.
 * BuildRenderTree calls one helper per section in page order, and each helper owns its own block
 * of sequence numbers. OnInitializedAsync loads the public pricing into _pricing, which the
 * pricing helpers read on every render, showing placeholders while it is null. Clicks go through
 * the captured DownloadSection reference, the navigation manager, or JavaScript interop for
 * scrolling and the typewriter headline.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;
using dorsaZo.Web.UI.Components;

namespace dorsaZo.Web.UI.Pages;

// Landing+pricing : tarifs publics d'abord (fail-soft), overlay telechargement public
// se superposant a la landing.
[Route("/")]
[Route("/landing")]
public class Landing : ComponentBase
{
    /// <summary>
    /// Nav serves the portal route, JS serves section scrolling and the typewriter start, and Api
    /// serves the single pricing request made in OnInitializedAsync.
    /// </summary>
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] WebApiClient Api { get; set; } = default!;

    // Scoped CSS attribute of Landing.razor.css
    private const string Scope = "b-zni95ejv4e";

    // Pricing
    private PublicPricingDto? _pricing;
    /// <summary>
    /// These are the three figures shown in the hero card. RenderHero reads them on each render, so
    /// editing this tuple changes the bold values next to the sales, SMS and offline labels.
    /// </summary>
    private (string Sales, string Sms, string Offline) _stats = ("Local", "Auto", "Oui");
    /// <summary>
    /// Filled by the reference capture in BuildRenderTree once the DownloadSection instance exists.
    /// It is still null during the first render, which is why every download handler checks it
    /// before calling ShowFor.
    /// </summary>
    private DownloadSection? _downloadSection;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root uses sequence numbers 0 to 8, and each helper below uses its own hundreds block
        // (100s header, 200s hero, 300s features, 400s pricing, 500s license cards, 600s FAQ, 700s
        // footer). This lets the diff match frames by position.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
            b.AddContent(2, "dorsaZo — Point de vente pour revendeurs eTopUp & Mobile Money")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "landing");
        // The scope name is added as a valueless attribute so that the isolated stylesheet's
        // selectors match this element. Every element that needs scoped styles must add it itself,
        // as each helper does.
        builder.AddAttribute(5, Scope);

        // The helpers run in visual order. Moving a call moves that section on the page, but the
        // nav link targets still work because they scroll by id.
        RenderHeader(builder);
        RenderHero(builder);
        RenderFeatures(builder);
        RenderPricing(builder);
        RenderFaq(builder);
        RenderFooter(builder);

        // Rendered last inside the root, after all sections. This code only decides where the
        // component sits and which appearance it gets; opening it happens through ShowFor from the
        // click handlers.
        builder.OpenComponent<DownloadSection>(6);
        builder.AddComponentParameter(7, "Appearance", ButtonAppearance.Primary);
        // The capture hands back the live component instance after the render that creates it, not
        // while BuildRenderTree is running. This is why _downloadSection can be null when a
        // handler fires early.
        builder.AddComponentReferenceCapture(8, value => _downloadSection = (DownloadSection)value);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "header");
        builder.AddAttribute(101, "class", "landing-header");
        builder.AddAttribute(102, Scope);
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "landing-container");
        builder.AddAttribute(105, Scope);
        // Raw markup is inserted as-is, so the scope name is written out literally inside the
        // string. If Scope ever changes, these literal attributes must change with it or the brand
        // block loses its scoped styles.
        builder.AddMarkupContent(106,
            "<div class=\"landing-brand\" b-zni95ejv4e><img src=\"_content/dorsaZo.Web.UI/img/logo.svg\" alt=\"dorsaZo\" b-zni95ejv4e>\r\n" +
            "                <span class=\"landing-brand-name\" b-zni95ejv4e>dorsaZo</span></div>");

        builder.OpenElement(107, "nav");
        builder.AddAttribute(108, "class", "landing-nav");
        builder.AddAttribute(109, Scope);
        // Each id passed here must equal an id attribute set in RenderFeatures, RenderPricing or
        // RenderFaq, since both the href and the scroll call target it.
        RenderNavLink(builder, "fonctionnalites", "Fonctionnalités");
        RenderNavLink(builder, "tarifs", "Tarifs");
        RenderNavLink(builder, "faq", "FAQ");

        builder.OpenComponent<FluentButton>(110);
        builder.AddComponentParameter(111, "Appearance", ButtonAppearance.Transparent);
        builder.AddComponentParameter(112, "Style", "color:#00695C;font-weight:600;");
        // Portail navigates to /login. The primary button next to it opens the download overlay
        // with no preselected platform, through OpenDownloads passing null.
        builder.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoLogin));
        builder.AddAttribute(114, "ChildContent", (RenderFragment)(b => b.AddContent(115, "Portail")));
        builder.CloseComponent();

        builder.OpenComponent<FluentButton>(116);
        builder.AddComponentParameter(117, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(118, "BackgroundColor", "#00695C");
        builder.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDownloads));
        builder.AddAttribute(120, "ChildContent", (RenderFragment)(b => b.AddContent(121, "Télécharger l'app")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderNavLink(RenderTreeBuilder builder, string id, string text)
    {
        // Every call emits the same sequence numbers 150 to 155. The three consecutive calls are
        // diffed like iterations of a loop, matched by their order.
        builder.OpenElement(150, "a");
        builder.AddAttribute(151, "href", "#" + id);
        // The lambda captures id per call, so each link scrolls to its own section rather than to
        // the last one rendered.
        builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScrollToSection(id)));
        // The default click action is suppressed so the browser neither jumps nor rewrites the URL
        // with the fragment, and scrolling is left to scrollToId. The href is kept so each link
        // still names its target, for example #tarifs for the Tarifs link.
        builder.AddEventPreventDefaultAttribute(153, "onclick", true);
        builder.AddAttribute(154, Scope);
        builder.AddContent(155, text);
        builder.CloseElement();
    }

    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "section");
        builder.AddAttribute(201, "class", "landing-hero");
        builder.AddAttribute(202, Scope);
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "landing-container");
        builder.AddAttribute(205, Scope);

        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "landing-hero-text");
        builder.AddAttribute(208, Scope);

        builder.OpenComponent<FluentText>(209);
        builder.AddComponentParameter(210, "As", TextTag.H1);
        builder.AddComponentParameter(211, "Weight", TextWeight.Bold);
        builder.AddComponentParameter(212, "Style", "font-size:40px;line-height:1.25;margin:0 0 16px;color:#14362e;");
        // This component never fills the empty typewriter-text span. The only related step here is
        // the startTypewriter call made once in OnAfterRenderAsync, so the id and this span should
        // be kept as they are.
        builder.AddAttribute(213, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(214,
                "<div class=\"typewriter-container\" b-zni95ejv4e><span class=\"typewriter-static\" b-zni95ejv4e>Gérez vos ventes</span>\r\n" +
                "                        <div class=\"typewriter-dynamic-line\" b-zni95ejv4e><span id=\"typewriter-text\" b-zni95ejv4e></span><span class=\"typewriter-cursor\" b-zni95ejv4e>|</span></div>\r\n" +
                "                        <span class=\"typewriter-static\" b-zni95ejv4e>de manière centralisée.</span></div>")));
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(215);
        builder.AddComponentParameter(216, "Block", true);
        builder.AddComponentParameter(217, "Size", TextSize.Size300);
        builder.AddComponentParameter(218, "Style", "line-height:1.6;color:#4b5550;margin:0 0 24px;");
        builder.AddAttribute(219, "ChildContent", (RenderFragment)(b =>
            b.AddContent(220,
                "dorsaZo est un point de vente pensé pour les revendeurs de Madagascar : " +
                "ventes locales instantanées pour tout opérateur, historique complet et synchronisation " +
                "vers vos autres appareils quand la connexion revient.")));
        builder.CloseComponent();

        builder.OpenComponent<FluentStack>(221);
        builder.AddComponentParameter(222, "HorizontalGap", "12px");
        builder.AddComponentParameter(223, "Wrap", true);
        builder.AddComponentParameter(224, "Style", "margin-bottom:16px;");
        builder.AddAttribute(225, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<FluentButton>(226);
            b.AddComponentParameter(227, "Appearance", ButtonAppearance.Primary);
            b.AddComponentParameter(228, "BackgroundColor", "#00695C");
            b.AddComponentParameter(229, "Size", ButtonSize.Large);
            b.AddComponentParameter(230, "IconStart", new Icons.Filled.Size20.ArrowDownload());
            // Opens the overlay already pointed at "mobile", unlike the header button, which
            // passes null.
            b.AddComponentParameter(231, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDownloadsMobile));
            b.AddAttribute(232, "ChildContent", (RenderFragment)(c => c.AddContent(233, "Télécharger pour Android")));
            b.CloseComponent();

            b.OpenComponent<FluentButton>(234);
            b.AddComponentParameter(235, "Appearance", ButtonAppearance.Outline);
            b.AddComponentParameter(236, "Color", "var(--colorBrandForeground1)");
            b.AddComponentParameter(237, "Size", ButtonSize.Large);
            // Uses the same GoLogin target as the header Portail button.
            b.AddComponentParameter(238, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoLogin));
            b.AddAttribute(239, "ChildContent", (RenderFragment)(c => c.AddContent(240, "Accéder au portail")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(241);
        builder.AddComponentParameter(242, "Size", TextSize.Size200);
        builder.AddComponentParameter(243, "Style", "color:#7a8580;margin:0;");
        builder.AddAttribute(244, "ChildContent", (RenderFragment)(b =>
            b.AddContent(245,
                "Offline-first : l'application locale ne bloque jamais une vente, quel que soit " +
                "l'état de votre compte ou abonnement.")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "landing-hero-card");
        builder.AddAttribute(248, Scope);
        builder.OpenComponent<FluentStack>(249);
        builder.AddComponentParameter(250, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(251, "VerticalGap", "4px");
        builder.AddComponentParameter(252, "Margin", "0");
        builder.AddAttribute(253, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<FluentText>(254);
            b.AddComponentParameter(255, "Weight", TextWeight.Semibold);
            b.AddComponentParameter(256, "Size", TextSize.Size200);
            b.AddComponentParameter(257, "Style", "margin-bottom:8px;");
            b.AddAttribute(258, "ChildContent", (RenderFragment)(c => c.AddContent(259, "En local, sans blocage")));
            b.CloseComponent();

            // The card's three rows read _stats at render time. RenderStat is static, so it only
            // needs the builder and the two strings.
            RenderStat(b, _stats.Sales, "ventes enregistrées");
            RenderStat(b, _stats.Sms, "SMS analysés");
            RenderStat(b, _stats.Offline, "travail hors-ligne");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a bold value and a span label inside one div. Consecutive calls reuse the numbers 270
    /// to 278 and are matched by order.
    /// </summary>
    private static void RenderStat(RenderTreeBuilder builder, string value, string label)
    {
        builder.OpenElement(270, "div");
        builder.AddAttribute(271, "class", "landing-stat");
        builder.AddAttribute(272, Scope);
        builder.OpenElement(273, "strong");
        builder.AddAttribute(274, Scope);
        builder.AddContent(275, value);
        builder.CloseElement();
        builder.OpenElement(276, "span");
        builder.AddAttribute(277, Scope);
        builder.AddContent(278, label);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFeatures(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "section");
        builder.AddAttribute(301, "id", "fonctionnalites");
        builder.AddAttribute(302, "class", "landing-section");
        builder.AddAttribute(303, Scope);
        builder.OpenElement(304, "div");
        builder.AddAttribute(305, "class", "landing-container");
        builder.AddAttribute(306, Scope);

        // The shared title helper always renders a bold, centered H2; only the text and the inline
        // style differ between sections.
        RenderSectionTitle(builder, "Une application, tous vos outils", "font-size:30px;color:#14362e;margin:0 0 8px;");

        builder.OpenComponent<FluentGrid>(307);
        builder.AddComponentParameter(308, "Spacing", 4);
        builder.AddComponentParameter(309, "Style", "margin-top:24px;");
        builder.AddAttribute(310, "ChildContent", (RenderFragment)(b =>
        {
            // There are six cards, and their order here is their order in the grid. Each one goes
            // through RenderFeature, which wraps it in a responsive grid item.
            RenderFeature(b, new Icons.Regular.Size24.Flash(), "Ventes en un geste",
                "Crédit eTopUp et Mobile Money via SIM USSD, avec confirmation SMS automatique.");
            RenderFeature(b, new Icons.Regular.Size24.History(), "Historique complet",
                "Ventes, transactions SMS et cartes SIM, consolidées sur tous vos appareils liés.");
            RenderFeature(b, new Icons.Regular.Size24.ArrowClockwise(), "Sync LAN & Cloud",
                "Les ventes partent vers votre Desktop en Wi-Fi local, puis vers le cloud en option.");
            RenderFeature(b, new Icons.Regular.Size24.DocumentArrowDown(), "Export & rapports",
                "Tableaux de bord, exports CSV/Excel et rôles utilisateurs avec la licence Desktop.");
            RenderFeature(b, new Icons.Regular.Size24.PhoneTablet(), "Multiappareils",
                "2 mobiles sans licence, jusqu'à 30 avec une licence Desktop.");
            RenderFeature(b, new Icons.Regular.Size24.ShieldCheckmark(), "Données à vous",
                "Stockage local sur votre poste, sauvegarde cloud en option. Jamais de blocage.");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Used by the features, pricing and FAQ sections. Its 350 to 356 numbers repeat under
    /// different parents, which the diff handles per parent.
    /// </summary>
    private static void RenderSectionTitle(RenderTreeBuilder builder, string title, string style)
    {
        builder.OpenComponent<FluentText>(350);
        builder.AddComponentParameter(351, "As", TextTag.H2);
        builder.AddComponentParameter(352, "Weight", TextWeight.Bold);
        builder.AddComponentParameter(353, "Align", TextAlign.Center);
        builder.AddComponentParameter(354, "Style", style);
        builder.AddAttribute(355, "ChildContent", (RenderFragment)(b => b.AddContent(356, title)));
        builder.CloseComponent();
    }

    private static void RenderFeature(RenderTreeBuilder builder, Icon icon, string title, string description)
    {
        // Xs 12, Md 6 and Lg 4 on a 12-column grid give one card per row on small screens, two
        // from medium and three from large. Six features therefore fill two rows on large screens.
        builder.OpenComponent<FluentGridItem>(370);
        builder.AddComponentParameter(371, "Xs", 12);
        builder.AddComponentParameter(372, "Md", 6);
        builder.AddComponentParameter(373, "Lg", 4);
        builder.AddAttribute(374, "ChildContent", (RenderFragment)(b =>
        {
            // The icon instance, title and description are passed straight through as FeatureCard
            // parameters.
            b.OpenComponent<FeatureCard>(375);
            b.AddComponentParameter(376, "Icon", icon);
            b.AddComponentParameter(377, "Title", title);
            b.AddComponentParameter(378, "Description", description);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderPricing(RenderTreeBuilder builder)
    {
        builder.OpenElement(400, "section");
        builder.AddAttribute(401, "id", "tarifs");
        builder.AddAttribute(402, "class", "landing-section landing-section-alt");
        builder.AddAttribute(403, Scope);
        builder.OpenElement(404, "div");
        builder.AddAttribute(405, "class", "landing-container");
        builder.AddAttribute(406, Scope);

        RenderSectionTitle(builder, "Des tarifs simples", "font-size:30px;color:#14362e;margin:0 0 24px;");

        builder.OpenComponent<FluentText>(407);
        builder.AddComponentParameter(408, "Block", true);
        builder.AddComponentParameter(409, "Align", TextAlign.Center);
        builder.AddComponentParameter(410, "Style", "color:#5a645f;");
        builder.AddAttribute(411, "ChildContent", (RenderFragment)(b =>
        {
            // _pricing is null until OnInitializedAsync completes, and it stays null afterwards if
            // the API call yields null. In both cases the subtitle shows only the loading text,
            // and the early return skips the trial badge.
            if (_pricing is null)
            {
                b.OpenElement(412, "span");
                b.AddAttribute(413, Scope);
                b.AddContent(414, "Chargement des tarifs…");
                b.CloseElement();
                return;
            }

            // The leading space is part of the badge text. With TrialDays = 14 the badge reads "
            // Essai gratuit 14 jours", followed by the span explaining the condition.
            var trialDays = $" Essai gratuit {_pricing.TrialDays} jours";
            b.OpenComponent<FluentStack>(415);
            b.AddComponentParameter(416, "Orientation", Orientation.Horizontal);
            b.AddComponentParameter(417, "HorizontalGap", "6px");
            b.AddComponentParameter(418, "Style", "margin-top: 24px; margin-bottom: 24px;");
            b.AddAttribute(419, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenComponent<FluentBadge>(420);
                c.AddComponentParameter(421, "IconStart", new Icons.Regular.Size16.CalendarCheckmark());
                c.AddComponentParameter(422, "Color", BadgeColor.Brand);
                c.AddComponentParameter(423, "Content", trialDays);
                c.AddComponentParameter(424, "Style", "display: inline-flex;gap: 4px;");
                c.CloseComponent();
                c.OpenElement(425, "span");
                c.AddAttribute(426, Scope);
                c.AddContent(427, "sur toute licence payante, une seule fois par compte.");
                c.CloseElement();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FluentGrid>(428);
        builder.AddComponentParameter(429, "Spacing", 4);
        builder.AddAttribute(430, "ChildContent", (RenderFragment)(b =>
        {
            // Cards appear in the order the API returns Licenses. An empty list renders an empty
            // grid with no placeholder, since the fallback card below only covers a null _pricing.
            if (_pricing is not null)
            {
                foreach (var lic in _pricing.Licenses)
                {
                    RenderLicenseCard(b, lic);
                }
            }
            else
            {
                // This full-width card is shown while _pricing is null. Its loading title and its
                // "unavailable, retry" line appear together, so the same card stands for both
                // waiting and a null response.
                b.OpenComponent<FluentGridItem>(431);
                b.AddComponentParameter(432, "Xs", 12);
                b.AddAttribute(433, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<FluentCard>(434);
                    c.AddComponentParameter(435, "Appearance", CardAppearance.Filled);
                    c.AddComponentParameter(436, "Padding", "pa-4 ");
                    c.AddAttribute(437, "ChildContent", (RenderFragment)(d =>
                    {
                        d.OpenComponent<FluentStack>(438);
                        d.AddComponentParameter(439, "Orientation", Orientation.Vertical);
                        d.AddComponentParameter(440, "VerticalGap", "4px");
                        d.AddAttribute(441, "ChildContent", (RenderFragment)(e =>
                        {
                            e.OpenComponent<FluentText>(442);
                            e.AddComponentParameter(443, "Weight", TextWeight.Semibold);
                            e.AddComponentParameter(444, "Size", TextSize.Size300);
                            e.AddAttribute(445, "ChildContent", (RenderFragment)(f => f.AddContent(446, "Chargement…")));
                            e.CloseComponent();

                            e.OpenComponent<FluentText>(447);
                            e.AddComponentParameter(448, "Size", TextSize.Size200);
                            e.AddAttribute(449, "ChildContent", (RenderFragment)(f =>
                                f.AddContent(450, "Tarifs indisponibles. Réessayez dans un instant.")));
                            e.CloseComponent();
                        }));
                        d.CloseComponent();
                    }));
                    c.CloseComponent();
                }));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLicenseCard(RenderTreeBuilder builder, PublicLicensePriceDto lic)
    {
        // This is an exact, case-sensitive match. Only a Kind of "DesktopCloud" gets the outlined
        // bordered card, the POPULAIRE badge and the filled primary button; every other kind gets
        // the filled card and an outline button.
        var featured = lic.Kind == "DesktopCloud";

        builder.OpenComponent<FluentGridItem>(500);
        builder.AddComponentParameter(501, "Xs", 12);
        builder.AddComponentParameter(502, "Sm", 6);
        // Xs 12, Sm 6 and Lg 3 give one card per row on small screens, two from the small
        // breakpoint and four from large, so four licenses fill one large-screen row.
        builder.AddComponentParameter(503, "Lg", 3);
        builder.AddAttribute(504, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<FluentCard>(505);
            // featured drives four separate choices below: card appearance, card shadow style, the
            // badge, and the button appearance and colors.
            b.AddComponentParameter(506, "Appearance", featured ? CardAppearance.Outline : CardAppearance.Filled);
            b.AddComponentParameter(507, "Style", featured
                ? "border:2px solid #00695C;box-shadow:0 8px 24px rgba(0,105,92,0.12);"
                : "box-shadow:0 2px 8px rgba(0,0,0,0.05);");
            b.AddComponentParameter(508, "Padding", "pa-4 ");
            b.AddComponentParameter(509, "Height", "100%");
            b.AddAttribute(510, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenComponent<FluentStack>(511);
                c.AddComponentParameter(512, "Orientation", Orientation.Vertical);
                c.AddComponentParameter(513, "VerticalGap", "10px");
                c.AddComponentParameter(514, "Style", "height:100%;");
                c.AddAttribute(515, "ChildContent", (RenderFragment)(d =>
                {
                    d.OpenComponent<FluentStack>(516);
                    d.AddComponentParameter(517, "HorizontalAlignment", HorizontalAlignment.SpaceBetween);
                    d.AddComponentParameter(518, "VerticalAlignment", VerticalAlignment.Center);
                    d.AddAttribute(519, "ChildContent", (RenderFragment)(e =>
                    {
                        e.OpenComponent<FluentText>(520);
                        e.AddComponentParameter(521, "Weight", TextWeight.Semibold);
                        e.AddComponentParameter(522, "Size", TextSize.Size300);
                        e.AddAttribute(523, "ChildContent", (RenderFragment)(f => f.AddContent(524, lic.Label)));
                        e.CloseComponent();

                        if (featured)
                        {
                            e.OpenComponent<FluentBadge>(525);
                            e.AddComponentParameter(526, "Appearance", BadgeAppearance.Filled);
                            e.AddComponentParameter(527, "Color", BadgeColor.Brand);
                            e.AddComponentParameter(528, "Style", "font-size:10px;padding:2px 6px;");
                            e.AddAttribute(529, "ChildContent", (RenderFragment)(f => f.AddContent(530, "POPULAIRE")));
                            e.CloseComponent();
                        }
                    }));
                    d.CloseComponent();

                    d.OpenComponent<FluentStack>(531);
                    d.AddComponentParameter(532, "HorizontalAlignment", HorizontalAlignment.Stretch);
                    d.AddComponentParameter(533, "HorizontalGap", "6px");
                    d.AddComponentParameter(534, "Wrap", true);
                    d.AddAttribute(535, "ChildContent", (RenderFragment)(e =>
                    {
                        // A zero or negative Amount shows "Gratuit" and returns early, so no
                        // currency or period line is rendered for that card.
                        if (lic.Amount <= 0m)
                        {
                            e.OpenComponent<FluentText>(536);
                            e.AddComponentParameter(537, "Weight", TextWeight.Bold);
                            e.AddComponentParameter(538, "Size", TextSize.Size600);
                            e.AddComponentParameter(539, "Style", "color:#00695C;");
                            e.AddAttribute(540, "ChildContent", (RenderFragment)(f => f.AddContent(541, "Gratuit")));
                            e.CloseComponent();
                            return;
                        }

                        e.OpenComponent<FluentText>(542);
                        e.AddComponentParameter(543, "Weight", TextWeight.Bold);
                        e.AddComponentParameter(544, "Size", TextSize.Size600);
                        e.AddComponentParameter(545, "Style", "color:#00695C;");
                        // N0 uses the current culture's group separator and no decimals. For
                        // example, 25000m becomes "25,000" under en-US, and a fractional amount is
                        // rounded for display only.
                        e.AddAttribute(546, "ChildContent", (RenderFragment)(f => f.AddContent(547, lic.Amount.ToString("N0"))));
                        e.CloseComponent();

                        e.OpenComponent<FluentText>(548);
                        e.AddComponentParameter(549, "Size", TextSize.Size200);
                        e.AddComponentParameter(550, "Style", "color:#6a756f;");
                        e.AddAttribute(551, "ChildContent", (RenderFragment)(f =>
                        {
                            // The null-forgiving operator holds because license cards are only
                            // rendered from inside the _pricing is not null branch. The currency
                            // is shared by all cards; with Period "yearly" this line reads the
                            // currency followed by " / an".
                            f.AddContent(552, _pricing!.Currency);
                            f.AddContent(553, " / ");
                            f.AddContent(554, GetRecurrentPeriodName(lic.Period));
                        }));
                        e.CloseComponent();
                    }));
                    d.CloseComponent();

                    d.OpenComponent<FluentText>(555);
                    d.AddComponentParameter(556, "Size", TextSize.Size200);
                    d.AddComponentParameter(557, "Style", "line-height:1.55;color:#5a645f;flex:1;");
                    d.AddAttribute(558, "ChildContent", (RenderFragment)(e => e.AddContent(559, lic.Description)));
                    d.CloseComponent();

                    d.OpenComponent<FluentButton>(560);
                    d.AddComponentParameter(561, "Appearance", featured ? ButtonAppearance.Primary : ButtonAppearance.Outline);
                    // Non-featured cards pass null so the button keeps its default background and
                    // takes its text color from the Style parameter instead.
                    d.AddComponentParameter(562, "BackgroundColor", featured ? "#00695C" : null);
                    // The lambda captures lic, so each card's button passes its own Kind to
                    // OpenDownloadsFor, which maps it to a platform.
                    d.AddComponentParameter(563, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDownloadsFor(lic.Kind)));
                    d.AddComponentParameter(564, "Style", featured ? "" : "color:#00695C;");
                    d.AddAttribute(565, "ChildContent", (RenderFragment)(e => e.AddContent(566, "Télécharger")));
                    d.CloseComponent();
                }));
                c.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFaq(RenderTreeBuilder builder)
    {
        builder.OpenElement(600, "section");
        builder.AddAttribute(601, "id", "faq");
        builder.AddAttribute(602, "class", "landing-section");
        builder.AddAttribute(603, Scope);
        builder.OpenElement(604, "div");
        builder.AddAttribute(605, "class", "landing-container");
        builder.AddAttribute(606, Scope);

        // Unlike the other section titles, this style sets display:inline-block and only a bottom
        // margin.
        RenderSectionTitle(builder, "Questions fréquentes",
            "font-size:30px;color:#14362e;display:inline-block;margin-bottom:24px;");

        builder.OpenComponent<FluentStack>(607);
        builder.AddComponentParameter(608, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(609, "VerticalGap", "24px");
        builder.AddComponentParameter(610, "Style", "max-width:760px;margin:0 auto;");
        builder.AddAttribute(611, "ChildContent", (RenderFragment)(b =>
        {
            // Each group takes any number of (question, answer) tuples through params. The text is
            // static and does not depend on _pricing, so this section renders fully even when
            // pricing is missing.
            RenderFaqGroup(b, "Utilisation",
                ("Quels types de ventes puis-je enregistrer ?",
                 "Crédit eTopUp (recharge téléphonique) et Mobile Money : transfert, dépôt, retrait et vente de crédit, via codes USSD avec confirmation SMS automatique."),
                ("Qu'est-ce qu'un retrait ou un dépôt ?",
                 "Le client initie lui-même l'opération par USSD ; l'application enregistre l'instruction (pas d'encaissement)."),
                ("Comment sont calculés les frais et les bonus ?",
                 "Selon la grille du service (frais fixes ou pourcentage, bonus opérateur). Le bonus réel, confirmé par SMS, remplace l'estimation quand il est disponible."),
                ("Puis-je encaisser en plusieurs fois ?",
                 "Oui, grâce au journal des paiements : une vente peut être partielle puis soldée. Le total encaissé correspond au montant plus les frais."));

            RenderFaqGroup(b, "Appareils & synchronisation",
                ("Combien d'appareils puis-je relier ?",
                 "Jusqu'à 2 mobiles sans licence Desktop, jusqu'à 30 avec."),
                ("Comment synchroniser mes appareils ?",
                 "Scannez le QR affiché par le Desktop sur le même réseau Wi-Fi : la liaison et la synchronisation LAN se font automatiquement. La sauvegarde cloud, en option, met vos ventes en miroir quand la connexion revient."),
                ("Une vente est-elle bloquée hors connexion ?",
                 "Non. Offline-first : les ventes, l'historique et les SMS sont enregistrés en local et ne sont jamais bloqués, quel que soit l'état du compte ou de l'abonnement."));

            RenderFaqGroup(b, "Données & compte",
                ("Où sont stockées mes données ?",
                 "En local sur vos appareils, jamais bloquées. La sauvegarde cloud, en option, protège vos ventes en ligne avec une licence Cloud."),
                ("Dois-je créer un compte pour utiliser l'application ?",
                 "Non pour le mobile seul (essai local de 14 jours). Le compte cloud (téléphone + PIN) se crée depuis le Desktop ; le portail Web est réservé aux comptes cloud."),
                ("Et si je change ou perds mon appareil ?",
                 "Restaurez vos données depuis la sauvegarde cloud ou depuis le Desktop avec le même compte."));

            RenderFaqGroup(b, "Licences & paiement",
                ("Quelles licences existent ?",
                 "MobileLite (paiement unique, sans compte), MobileCloud (abonnement), DesktopLite (paiement unique) et DesktopCloud (abonnement). Une seule licence active par compte."),
                ("Puis-je essayer avant de payer ?",
                 "Oui, 300 ventes gratuites, une seule fois par compte."),
                ("Comment payer ma licence ?",
                 "Par Mobile Money (MVola) directement depuis l'application. Les codes d'activation restent disponibles en alternative."));
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders an H3 heading followed by an accordion with one item per tuple. Header becomes the
    /// item header and Answer becomes plain text content.
    /// </summary>
    private static void RenderFaqGroup(RenderTreeBuilder builder, string title, params (string Header, string Answer)[] items)
    {
        builder.OpenElement(650, "div");
        builder.AddAttribute(651, Scope);

        builder.OpenComponent<FluentText>(652);
        builder.AddComponentParameter(653, "As", TextTag.H3);
        builder.AddComponentParameter(654, "Weight", TextWeight.Semibold);
        builder.AddComponentParameter(655, "Size", TextSize.Size300);
        builder.AddComponentParameter(656, "Style", "color:#14362e;margin:0 0 12px;");
        builder.AddAttribute(657, "ChildContent", (RenderFragment)(b => b.AddContent(658, title)));
        builder.CloseComponent();

        builder.OpenComponent<FluentAccordion>(659);
        // Multi lets several answers stay expanded at the same time instead of collapsing the
        // others.
        builder.AddComponentParameter(660, "ExpandMode", AccordionExpandMode.Multi);
        builder.AddAttribute(661, "ChildContent", (RenderFragment)(b =>
        {
            // Each item reuses the numbers 662 to 665, so items are matched by position. An empty
            // items array leaves just the heading and an empty accordion.
            foreach (var item in items)
            {
                b.OpenComponent<FluentAccordionItem>(662);
                b.AddComponentParameter(663, "Header", item.Header);
                b.AddAttribute(664, "ChildContent", (RenderFragment)(c => c.AddContent(665, item.Answer)));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private static void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(700, "footer");
        builder.AddAttribute(701, "class", "landing-footer");
        builder.AddAttribute(702, Scope);
        builder.OpenElement(703, "div");
        builder.AddAttribute(704, "class", "landing-container");
        builder.AddAttribute(705, Scope);
        builder.OpenElement(706, "p");
        builder.AddAttribute(707, Scope);
        builder.AddContent(708, "© ");
        builder.AddContent(709, DateTime.Now.Year);
        builder.AddContent(710, " dorsaZo — Point de vente pour revendeurs eTopUp & Mobile Money.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders the page with _pricing null while this request is pending and renders again
    /// when it completes. That second render is when the pricing section swaps its placeholders for
    /// license cards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _pricing = await Api.GetPublicPricingAsync();
    }

    /// <summary>
    /// Runs after the first render so the hero markup exists in the DOM before startTypewriter is
    /// called. The firstRender check keeps the later re-render caused by pricing arriving from
    /// starting it a second time.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await JS.InvokeVoidAsync("startTypewriter");
        }
    }

    /// <summary>
    /// Passes the section id to the JavaScript function scrollToId. Awaiting it makes the click
    /// handler's task finish only after the interop call returns.
    /// </summary>
    private async Task ScrollToSection(string id)
    {
        await JS.InvokeVoidAsync("scrollToId", id);
    }

    /// <summary>
    /// This is the shared target of both portal buttons, the one in the header and the one in the
    /// hero.
    /// </summary>
    private void GoLogin() => Nav.NavigateTo("/login");
    /// <summary>
    /// Passes null, leaving the platform choice to the overlay. Like its siblings, it does nothing
    /// while the component reference has not been captured yet.
    /// </summary>
    private async Task OpenDownloads()
    {
        if (_downloadSection is not null) await _downloadSection.ShowFor(null);
    }
    private async Task OpenDownloadsMobile()
    {
        if (_downloadSection is not null) await _downloadSection.ShowFor("mobile");
    }
    /// <summary>
    /// Maps a license Kind to a platform. Exactly "MobileLocal" or "MobileCloud" gives "mobile";
    /// anything else, such as "DesktopCloud" or null, gives "desktop".
    /// </summary>
    private async Task OpenDownloadsFor(string? kind)
    {
        if (_downloadSection is not null)
            await _downloadSection.ShowFor(kind is "MobileLocal" or "MobileCloud" ? "mobile" : "desktop");
    }

    /// <summary>
    /// Produces the word shown after the currency and slash on paid cards. The match is
    /// case-sensitive, so a value such as "Monthly" falls through and is shown unchanged, as is any
    /// unknown code.
    /// </summary>
    private string GetRecurrentPeriodName(string period) =>
        period switch
        {
            "monthly" => "mois",
            "yearly" => "an",
            "one-shot" => "une fois",
            _ => period
        };
}
