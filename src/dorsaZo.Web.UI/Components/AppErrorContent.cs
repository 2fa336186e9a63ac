/*
 * Fallback content for an error boundary: each new exception instance is logged once under a
 * freshly created reference code, then a heading, reassurance text, the code in a card and two
 * recovery buttons are rendered. The raw exception message appears only in a collapsible section,
 * and only when the platform reports a desktop and the message is not blank. Reload hands control
 * to the parent's OnReload when one is bound, otherwise it forces a full reload of the current
 * address.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using dorsaZo.Web.UI.Services;
using ArrowClockwise = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ArrowClockwise;
using ErrorCircle = Microsoft.FluentUI.AspNetCore.Components.Icons.Filled.Size48.ErrorCircle;
using Home = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.Home;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Contenu du <c>ErrorBoundary</c> racine.
///
/// Le message brut d'une exception ne sort <b>que</b> dans un détail repliable,
/// sur poste de bureau ; l'utilisateur voit un code de référence à
/// communiquer au support.
/// </summary>
public class AppErrorContent : ComponentBase
{
    [Parameter] public Exception? Exception { get; set; }
    [Parameter] public EventCallback OnReload { get; set; }

    [Inject] private IAppLogger Logger { get; set; } = default!;
    [Inject] private dorsaZo.Web.UI.Abstractions.IPlatformInfo PlatformInfo { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Stays empty until an exception is logged; Reference then shows a dash instead.
    /// </summary>
    private string _reference = "";
    /// <summary>
    /// Holds the exception instance last logged and is compared by reference, so a different
    /// exception object with the same message still gets a new code.
    /// </summary>
    private Exception? _logged;

    protected override void OnParametersSet()
    {
        // Un même ErrorBoundary peut reconduire la même exception entre deux
        // rendus : une référence (et une trace) par événement.
        if (ReferenceEquals(Exception, _logged))
        {
            // Also taken on a first render with a null Exception, because _logged starts null:
            // nothing is logged and the dash is shown.
            return;
        }
        _logged = Exception;
        // The same code goes into the log line and onto the screen, so a code reported by a user
        // can be matched to its trace.
        _reference = ErrorReference.Create();
        Logger.Error($"[{_reference}] Erreur UI non gérée", Exception!);
    }

    private string Reference => string.IsNullOrEmpty(_reference) ? "—" : _reference;

    private string Detail => Exception?.Message ?? "";

    /// <summary>
    /// Both conditions must hold: on a non-desktop platform, or with a blank message, the whole
    /// accordion is left out of the tree.
    /// </summary>
    private bool ShowDetails => PlatformInfo.IsDesktop && !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// forceLoad asks the server for the page again instead of navigating inside the app, which
    /// drops the in-memory state that failed.
    /// </summary>
    private void GoHome() => Nav.NavigateTo("/", forceLoad: true);

    private async Task Reload()
    {
        // HasDelegate is true only when the parent bound a handler; the parent then owns recovery
        // and no navigation happens.
        if (OnReload.HasDelegate)
        {
            await OnReload.InvokeAsync();
            return;
        }
        // Reloads the same address with replace set, so the history entry is replaced rather than
        // a duplicate being pushed.
        Nav.NavigateTo(Nav.Uri, forceLoad: true, replace: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(3, "VerticalGap", "10px");
        builder.AddComponentParameter(4, "Style", "max-width:560px;margin:64px auto;padding:40px 24px;text-align:center;");
        // RenderContent is passed as a fragment that FluentStack renders as its child, with its
        // own builder, which is why its sequence numbers start again at 0.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are literal and unique within each fragment; every nested lambda is a
    /// separate fragment and restarts at 0.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentIcon<ErrorCircle>>(0);
        builder.AddComponentParameter(1, "Value", new ErrorCircle());
        builder.AddComponentParameter(2, "Color", Color.Error);
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(3);
        builder.AddComponentParameter(4, "As", TextTag.H1);
        builder.AddComponentParameter(5, "Align", TextAlign.Center);
        builder.AddComponentParameter(6, "Size", TextSize.Size600);
        builder.AddComponentParameter(7, "Weight", TextWeight.Semibold);
        builder.AddAttribute(8, "ChildContent", Text("Une erreur est survenue"));
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(9);
        builder.AddComponentParameter(10, "Align", TextAlign.Center);
        builder.AddComponentParameter(11, "Size", TextSize.Size300);
        builder.AddComponentParameter(12, "Style", "color:var(--colorNeutralForeground2);");
        builder.AddAttribute(13, "ChildContent", Text("L'application a rencontré une erreur inattendue. Vos ventes et vos données ne sont pas affectées."));
        builder.CloseComponent();

        builder.OpenComponent<FluentCard>(14);
        builder.AddComponentParameter(15, "Margin", "0");
        builder.AddComponentParameter(16, "Padding", "10px 16px");
        builder.AddComponentParameter(17, "Style", "display:inline-block;margin-top:8px;background:var(--colorNeutralBackground3);");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentText>(0);
            card.AddComponentParameter(1, "Font", TextFont.Monospace);
            card.AddComponentParameter(2, "Size", TextSize.Size300);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(code =>
            {
                code.AddContent(0, "Code d'erreur : ");
                code.OpenElement(1, "strong");
                code.AddContent(2, Reference);
                code.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FluentText>(19);
        builder.AddComponentParameter(20, "Align", TextAlign.Center);
        builder.AddComponentParameter(21, "Size", TextSize.Size100);
        builder.AddComponentParameter(22, "Style", "color:var(--colorNeutralForeground3);");
        builder.AddAttribute(23, "ChildContent", Text("Communiquez ce code au support si le problème persiste."));
        builder.CloseComponent();

        builder.OpenComponent<FluentStack>(24);
        builder.AddComponentParameter(25, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(26, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(27, "HorizontalGap", "12px");
        builder.AddComponentParameter(28, "Wrap", true);
        builder.AddComponentParameter(29, "Style", "margin-top:14px;");
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<FluentButton>(0);
            actions.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
            actions.AddComponentParameter(2, "IconStart", new Home());
            // Creating the callback with this as receiver makes the component re-render after the
            // handler runs.
            actions.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoHome));
            actions.AddAttribute(4, "ChildContent", Text("Retour à l'accueil"));
            actions.CloseComponent();

            actions.OpenComponent<FluentButton>(5);
            actions.AddComponentParameter(6, "Appearance", ButtonAppearance.Primary);
            actions.AddComponentParameter(7, "IconStart", new ArrowClockwise());
            // Reload returns a Task, so the async overload is chosen and the click awaits the
            // parent's OnReload when there is one.
            actions.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            actions.AddAttribute(9, "ChildContent", Text("Recharger"));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // The accordion keeps fixed sequence numbers whether or not it renders, so the diff sees a
        // plain insertion or removal.
        if (ShowDetails)
        {
            builder.OpenComponent<FluentAccordion>(31);
            builder.AddComponentParameter(32, "Style", "width:100%;text-align:left;margin-top:18px;");
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(accordion =>
            {
                accordion.OpenComponent<FluentAccordionItem>(0);
                accordion.AddComponentParameter(1, "Header", "Détails techniques");
                accordion.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<FluentText>(0);
                    item.AddComponentParameter(1, "As", TextTag.Pre);
                    item.AddComponentParameter(2, "Font", TextFont.Monospace);
                    item.AddComponentParameter(3, "Size", TextSize.Size100);
                    item.AddComponentParameter(4, "Style", "white-space:pre-wrap;word-break:break-word;");
                    // Only the exception message is shown here, not the stack trace or inner
                    // exceptions.
                    item.AddAttribute(5, "ChildContent", Text(Detail));
                    item.CloseComponent();
                }));
                accordion.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Wraps a string as a one-node fragment; a new delegate is built on every call.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);
}
