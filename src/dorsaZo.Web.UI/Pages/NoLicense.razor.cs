/*
 * Renders a static notice for users without a usable licence, explaining that the online
 * management portal needs a MobileCloud or DesktopCloud licence and that DesktopLite accounts
 * manage their Desktop from the desktop application. The tree is built in nested fragments: a
 * width-limited div holds a card, the card holds a vertical stack, and that stack holds a title
 * row, the explanation and a row of two buttons. The buttons are the page's only behaviour and
 * navigate in-app, one to licence activation and one to the landing page. No state is kept besides
 * the injected navigation service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Pages;

[Route("/no-license")]
public class NoLicense : ComponentBase
{
    /// <summary>
    /// Used only by the two button handlers.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Caps the content at 680px wide; the card's child content is supplied as a method group so
    /// each level stays a separate fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "max-width:680px;");
        builder.OpenComponent<FluentCard>(2);
        builder.AddComponentParameter(3, "Padding", "pa-3 ");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildCardContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "12px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildBody);
        builder.CloseComponent();
    }

    /// <summary>
    /// Fixes the visible order: title row with icon, then the explanation, then the action buttons.
    /// </summary>
    private void BuildBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(3, "HorizontalGap", "4");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildTitle);
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(5);
        builder.AddComponentParameter(6, "Size", TextSize.Size200);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0,
            "Le portail de gestion en ligne (ventes, stock, historique, appareils) est réservé " +
            "aux comptes disposant d'une licence MobileCloud ou DesktopCloud (active, en essai " +
            "ou en grâce). Un compte DesktopLite gère son Desktop depuis l'application de bureau, " +
            "pas depuis le portail Web.")));
        builder.CloseComponent();

        builder.OpenComponent<FluentStack>(8);
        builder.AddComponentParameter(9, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(10, "HorizontalGap", "8px");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    private void BuildTitle(RenderTreeBuilder builder)
    {
        // The generic icon component's type argument and the instance passed as Value are the same
        // icon class, so both must change together.
        builder.OpenComponent<FluentIcon<Icons.Regular.Size20.LockClosedKey>>(0);
        builder.AddComponentParameter(1, "Value", new Icons.Regular.Size20.LockClosedKey());
        builder.AddComponentParameter(2, "Color", Color.Accent);
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(3);
        builder.AddComponentParameter(4, "Weight", TextWeight.Semibold);
        builder.AddComponentParameter(5, "Size", TextSize.Size300);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Aucune licence active")));
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Primary);
        // Binding the handler with this as receiver ties the click to this component.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToActivate));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Activer une licence")));
        builder.CloseComponent();

        builder.OpenComponent<FluentButton>(4);
        builder.AddComponentParameter(5, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLanding));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Retour à l'accueil")));
        builder.CloseComponent();
    }

    /// <summary>
    /// forceLoad false keeps the navigation inside the running app without a full page reload, and
    /// replace false adds a history entry so Back returns to this page.
    /// </summary>
    private void GoToActivate() => Nav.NavigateTo("/activate", forceLoad: false, replace: false);
    private void GoToLanding() => Nav.NavigateTo("/landing", forceLoad: false, replace: false);
}
