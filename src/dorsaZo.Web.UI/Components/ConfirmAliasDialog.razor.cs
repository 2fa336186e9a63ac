/*
 * Asks the user whether to add a login identifier, explaining that without one they will sign in
 * only with their number. Three buttons end the dialog in different ways. Ajouter un identifiant
 * closes it with the string "add" as an Ok result, and Continuer sans identifiant closes it with
 * "skip". Annuler cancels it with no data. The component holds no state or input, and the caller
 * reads the outcome from the dialog result.
 */
namespace dorsaZo.Web.UI.Components;

public class ConfirmAliasDialog : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The title and explanation are fixed text, and only the action buttons carry behaviour.
        __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentDialogBody>(0);
        __builder.AddAttribute(1, "TitleTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddMarkupContent(2, "\r\n        Votre identifiant de connexion ?\r\n    ");
        }
        ));
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(4);
                __builder2.AddComponentParameter(5, "Color", global::Microsoft.FluentUI.AspNetCore.Components.Color.Neutral);
                __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddMarkupContent(7, "\r\n            Sans identifiant, vous vous connecterez uniquement avec votre numéro.\r\n        ");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
        __builder.AddAttribute(8, "ActionTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(9);
            __builder2.AddComponentParameter(10, "Appearance", global::Microsoft.FluentUI.AspNetCore.Components.ButtonAppearance.Primary);
            // Each lambda fixes the choice string passed to CloseAsync. That literal is the data
            // the caller receives, so changing "add" or "skip" here changes the value any caller
            // compares against.
            __builder2.AddComponentParameter(11, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CloseAsync("add")));
            __builder2.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddMarkupContent(13, "\r\n            Ajouter un identifiant\r\n        ");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(14, "\r\n        ");
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(15);
            __builder2.AddComponentParameter(16, "Appearance", global::Microsoft.FluentUI.AspNetCore.Components.ButtonAppearance.Default);
            // Skipping is still an Ok result and differs from a cancel: the caller gets the data
            // "skip" rather than a cancelled result.
            __builder2.AddComponentParameter(17, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CloseAsync("skip")));
            __builder2.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddMarkupContent(19, "\r\n            Continuer sans identifiant\r\n        ");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(20, "\r\n        ");
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(21);
            __builder2.AddComponentParameter(22, "Appearance", global::Microsoft.FluentUI.AspNetCore.Components.ButtonAppearance.Subtle);
            // Of the three buttons, only this subtle Annuler button leads to a cancelled result.
            __builder2.AddComponentParameter(23, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelAsync));
            __builder2.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddContent(25, "Annuler");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
       
    /// <summary>
    /// Cascaded from the surrounding dialog instance, which both helpers below end.
    /// </summary>
    [Microsoft.AspNetCore.Components.CascadingParameter] public Microsoft.FluentUI.AspNetCore.Components.IDialogInstance Dialog { get; set; } = default!;

    /// <summary>
    /// Wraps the choice in DialogResult.Ok, so CloseAsync("add") yields an Ok result carrying
    /// "add".
    /// </summary>
    private Task CloseAsync(string choice) => Dialog.CloseAsync(Microsoft.FluentUI.AspNetCore.Components.DialogResult.Ok(choice));
    private Task CancelAsync() => Dialog.CancelAsync();


}
