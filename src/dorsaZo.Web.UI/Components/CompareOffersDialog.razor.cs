/*
 * Renders a read-only table comparing two desktop offers inside a Fluent dialog, with a single
 * Fermer button. The caller fills in the header prices and the linked-phone limits through four
 * string parameters, and every other cell is fixed text or an icon. A feature an offer includes is
 * drawn as a green checkmark, and one it lacks as a minus sign in a neutral foreground colour. The
 * dialog keeps no state and returns no data: closing it always produces a cancelled result.
 */
namespace dorsaZo.Web.UI.Components;

public class CompareOffersDialog : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers here run from 0 to 101 in source order. A new row needs frames with
        // numbers that collide with none of the existing ones, or diffing between renders can
        // mismatch frames.
        __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentDialogBody>(0);
        __builder.AddAttribute(1, "TitleTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddContent(2, "Comparer les offres Desktop");
        }
        ));
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            // Only the cmp class styles the table. The first column holds feature labels and the
            // next two hold the Lite and Cloud values in that order, so each row has three cells,
            // or a label plus one cell spanning two columns.
            __builder2.OpenElement(4, "table");
            __builder2.AddAttribute(5, "class", "cmp");
            __builder2.OpenElement(6, "thead");
            __builder2.OpenElement(7, "tr");
            // The empty header cell sits above the column of feature labels.
            __builder2.AddMarkupContent(8, "<th></th>\r\n                    ");
            __builder2.OpenElement(9, "th");
            __builder2.AddMarkupContent(10, "\r\n                        DesktopLite<br>");
            __builder2.OpenElement(11, "small");
            // Prices go through AddContent, which encodes them as text, so any markup inside a
            // price string appears literally. With the default empty LitePrice, the small line
            // reads only ", une fois · à vie".
            __builder2.AddContent(12, LitePrice);
            __builder2.AddMarkupContent(13, ", une fois · à vie");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(14, "\r\n                    ");
            __builder2.OpenElement(15, "th");
            __builder2.AddMarkupContent(16, "\r\n                        DesktopCloud<br>");
            __builder2.OpenElement(17, "small");
            // The Cloud price gets no suffix, so the small line shows exactly the caller's string,
            // and nothing at all with the default empty value.
            __builder2.AddContent(18, CloudPrice);
            __builder2.CloseElement();
            __builder2.CloseElement();
            // These two closes end the header row and the thead. Every Open call needs its
            // matching Close in this exact nesting, or the element tree is built wrongly.
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(19, "\r\n            ");
            __builder2.OpenElement(20, "tbody");
            // The trial row uses colspan 2, so its single text cell covers both offer columns.
            __builder2.AddMarkupContent(21, "<tr><td>Essai gratuit</td><td colspan=\"2\" style=\"text-align:center;\">300 ventes, une seule fois par compte</td></tr>\r\n                ");
            __builder2.OpenElement(22, "tr");
            // Inside raw markup the ampersand has to stay written as &amp;, so the cell displays
            // "eTopUp & Mobile Money".
            __builder2.AddMarkupContent(23, "<td>Ventes eTopUp &amp; Mobile Money</td>");
            __builder2.OpenElement(24, "td");
            // Each icon cell goes through its own numbered helper, which gets the builder, two
            // sequence numbers, a new icon instance and either a Color or a style. A row with a
            // Success checkmark in both cells marks a feature both offers include.
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_0(__builder2, 25, 26, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 27, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.OpenElement(28, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_1(__builder2, 29, 30, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 31, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(32, "\r\n                ");
            __builder2.OpenElement(33, "tr");
            __builder2.AddMarkupContent(34, "<td>Fonctionne sans internet</td>");
            __builder2.OpenElement(35, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_2(__builder2, 36, 37, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 38, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.OpenElement(39, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_3(__builder2, 40, 41, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 42, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(43, "\r\n                ");
            __builder2.OpenElement(44, "tr");
            __builder2.AddMarkupContent(45, "<td>Téléphones liés</td>");
            __builder2.OpenElement(46, "td");
            // Device limits are caller-supplied text that defaults to "Jusqu'à 30" for both
            // offers, so with no arguments the two columns read the same.
            __builder2.AddContent(47, LiteDevices);
            __builder2.CloseElement();
            __builder2.OpenElement(48, "td");
            __builder2.AddContent(49, CloudDevices);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(50, "\r\n                ");
            __builder2.OpenElement(51, "tr");
            __builder2.AddMarkupContent(52, "<td>Export, rapports, consolidation</td>");
            __builder2.OpenElement(53, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_4(__builder2, 54, 55, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 56, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.OpenElement(57, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_5(__builder2, 58, 59, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 60, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(61, "\r\n                ");
            __builder2.OpenElement(62, "tr");
            __builder2.AddMarkupContent(63, "<td>Sauvegarde cloud</td>");
            __builder2.OpenElement(64, "td");
            // A lacking feature gets an inline style instead of a Color value, so the minus icon
            // takes the neutral foreground-3 variable. The Lite column shows this dash for cloud
            // backup, cloud restore and the web portal, while Cloud shows a checkmark.
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_6(__builder2, 65, 66, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Subtract(), 67, "color: var(--colorNeutralForeground3);");
            __builder2.CloseElement();
            __builder2.OpenElement(68, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_7(__builder2, 69, 70, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 71, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(72, "\r\n                ");
            __builder2.OpenElement(73, "tr");
            __builder2.AddMarkupContent(74, "<td>Restauration cloud</td>");
            __builder2.OpenElement(75, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_8(__builder2, 76, 77, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Subtract(), 78, "color: var(--colorNeutralForeground3);");
            __builder2.CloseElement();
            __builder2.OpenElement(79, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_9(__builder2, 80, 81, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 82, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(83, "\r\n                ");
            __builder2.OpenElement(84, "tr");
            __builder2.AddMarkupContent(85, "<td>Portail Web</td>");
            __builder2.OpenElement(86, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_10(__builder2, 87, 88, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Subtract(), 89, "color: var(--colorNeutralForeground3);");
            __builder2.CloseElement();
            __builder2.OpenElement(90, "td");
            global::__Blazor.dorsaZo.Web.UI.Components.CompareOffersDialog.TypeInference.CreateFluentIcon_11(__builder2, 91, 92, new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark(), 93, new Microsoft.FluentUI.AspNetCore.Components.Color?(Microsoft.FluentUI.AspNetCore.Components.Color.Success));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(94, "\r\n                ");
            // The last row is static markup with three plain cells; the two closes that follow end
            // tbody and then table.
            __builder2.AddMarkupContent(95, "<tr><td>Idéal pour</td><td>Boutique établie</td><td>Boutique + accès à distance</td></tr>");
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.AddAttribute(96, "ActionTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(97);
            __builder2.AddComponentParameter(98, "Appearance", global::Microsoft.FluentUI.AspNetCore.Components.ButtonAppearance.Primary);
            // Fermer calls CloseAsync, which cancels rather than closing with Ok, so the caller
            // sees the same result as a dismissed dialog.
            __builder2.AddComponentParameter(99, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseAsync));
            __builder2.AddAttribute(100, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddContent(101, "Fermer");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
       
    /// <summary>
    /// Cascaded from the hosting dialog and used only to end it.
    /// </summary>
    [Microsoft.AspNetCore.Components.CascadingParameter] public Microsoft.FluentUI.AspNetCore.Components.IDialogInstance Dialog { get; set; } = default!;
    private Task CloseAsync() => Dialog.CancelAsync();


    /// <summary>
    /// Header prices are shown as given, with no formatting, and both default to empty strings.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public string LitePrice { get; set; } = "";
    [Microsoft.AspNetCore.Components.Parameter] public string CloudPrice { get; set; } = "";
    [Microsoft.AspNetCore.Components.Parameter] public string LiteDevices { get; set; } = "Jusqu'à 30";
    [Microsoft.AspNetCore.Components.Parameter] public string CloudDevices { get; set; } = "Jusqu'à 30";

}
