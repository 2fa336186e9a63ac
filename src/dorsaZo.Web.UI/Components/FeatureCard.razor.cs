/*
 * Renders a reusable card that shows an icon, a title and a description stacked vertically inside
 * a filled Fluent UI card. The render tree is built by hand. The card's child content is a
 * fragment that opens a vertical stack, and the stack's own fragment emits the icon box and two
 * text blocks. The three parameters are therefore read only when those nested fragments run, not
 * when the outer card is opened.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Carte de fonctionnalité réutilisable : icône + titre + description.
/// </summary>
public class FeatureCard : ComponentBase
{
    /// <summary>
    /// Passed unchanged as the Value of the FluentIcon inside the icon box; nothing here checks it
    /// for null.
    /// </summary>
    [Parameter] public Icon? Icon { get; set; }
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Description { get; set; } = "";

    /// <summary>
    /// Sequence numbers are literal constants that keep rising through the nested fragments. The
    /// renderer matches frames between renders by these numbers, so reusing or reordering them
    /// would make it diff the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentCard>(0);
        builder.AddComponentParameter(1, "Appearance", CardAppearance.Filled);
        builder.AddComponentParameter(2, "Padding", "pa-4 ");
        builder.AddComponentParameter(3, "Style", "height:100%;box-shadow:0 2px 8px rgba(0,0,0,0.05);");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(5);
            card.AddComponentParameter(6, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(7, "VerticalGap", "12px");
            card.AddAttribute(8, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenElement(9, "div");
                // The fixed 44px square with flex centering keeps the 24px icon centered, and
                // flex-shrink:0 stops the stack from squeezing the box.
                stack.AddAttribute(10, "style", "width:44px;height:44px;border-radius:10px;background:#eef6f3;display:flex;align-items:center;justify-content:center;color:#00695C;flex-shrink:0;");
                stack.OpenComponent<FluentIcon<Icon>>(11);
                stack.AddComponentParameter(12, "Value", Icon);
                stack.AddComponentParameter(13, "Width", "24");
                stack.CloseComponent();
                stack.CloseElement();
                // Whitespace markup between siblings, the same text a Razor template would emit
                // between these elements.
                stack.AddMarkupContent(14, "\r\n        ");

                stack.OpenComponent<FluentText>(15);
                stack.AddComponentParameter(16, "Weight", TextWeight.Semibold);
                stack.AddComponentParameter(17, "Size", TextSize.Size300);
                stack.AddComponentParameter(18, "Style", "color:#14362e;margin:0;");
                // Title is captured through the component instance, so each render shows the value
                // held at the time the fragment runs.
                stack.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, Title)));
                stack.CloseComponent();
                stack.AddMarkupContent(21, "\r\n        ");

                stack.OpenComponent<FluentText>(22);
                stack.AddComponentParameter(23, "Size", TextSize.Size200);
                stack.AddComponentParameter(24, "Style", "line-height:1.55;color:#5a645f;margin:0;");
                stack.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, Description)));
                stack.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
