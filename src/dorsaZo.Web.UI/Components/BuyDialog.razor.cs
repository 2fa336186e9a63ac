/*
 * Shows a dialog where the user types an activation code and redeems it through the web API
 * client. Typing updates _code through two-way binding. Pressing Activer runs ActivateAsync, which
 * checks the input and calls RedeemDesktopLicenseAsync with the trimmed code and the Surface
 * parameter. On success it closes the dialog with the returned object as an Ok result; otherwise
 * it stores a message in _error. Besides _code, the markup reads only _error, which shows an error
 * bar, and _busy, which drives the Activer button's Loading state, while Annuler cancels with no
 * result.
 */
namespace dorsaZo.Web.UI.Components;

public class BuyDialog : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Title, body and actions are passed to FluentDialogBody as three render fragments. The
        // integer given with each builder call is the sequence number Blazor uses to match frames
        // between renders, so each one must stay fixed for its position and unique within this
        // method.
        __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentDialogBody>(0);
        __builder.AddAttribute(1, "TitleTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddContent(2, "Activer avec un code");
        }
        ));
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(4);
            __builder2.AddComponentParameter(5, "Orientation", global::Microsoft.FluentUI.AspNetCore.Components.Orientation.Vertical);
            __builder2.AddComponentParameter(6, "VerticalGap", "12px");
            __builder2.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentText>(8);
                __builder3.AddComponentParameter(9, "Color", global::Microsoft.FluentUI.AspNetCore.Components.Color.Neutral);
                __builder3.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddMarkupContent(11, "\r\n                Achetez un code d\'activation en boutique, puis saisissez-le ici\r\n                (format XXXX-XXXX-XXXX).\r\n            ");
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(12, "\r\n            ");
                __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentTextInput>(13);
                __builder3.AddComponentParameter(14, "Label", "Code");
                __builder3.AddComponentParameter(15, "Placeholder", "XXXX-XXXX-XXXX");
                __builder3.AddComponentParameter(16, "Style", "max-width:240px;");
                __builder3.AddComponentParameter(17, "Value", _code);
                // Value, ValueChanged and ValueExpression together form a two-way binding: every
                // edit writes the typed text into _code, and the expression names _code as the
                // bound field.
                __builder3.AddComponentParameter(18, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _code = __value, _code)));
                __builder3.AddComponentParameter(19, "ValueExpression", (global::System.Linq.Expressions.Expression<global::System.Func<string?>>)(() => _code));
                __builder3.CloseComponent();
                // The error bar exists only while _error holds text. ActivateAsync sets it to null
                // at the start of each request, so an old message disappears as soon as the next
                // attempt begins.
                if (!string.IsNullOrEmpty(_error)) {
                    __builder3.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentMessageBar>(20);
                    __builder3.AddComponentParameter(21, "Intent", global::Microsoft.FluentUI.AspNetCore.Components.MessageBarIntent.Error);
                    __builder3.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                        __builder4.AddContent(23, _error);
                    }
                    ));
                    __builder3.CloseComponent();
                }
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(24, "ActionTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(25);
            __builder2.AddComponentParameter(26, "Appearance", global::Microsoft.FluentUI.AspNetCore.Components.ButtonAppearance.Subtle);
            __builder2.AddComponentParameter(27, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelAsync));
            __builder2.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddContent(29, "Annuler");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(30, "\r\n        ");
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentButton>(31);
            __builder2.AddComponentParameter(32, "Appearance", global::Microsoft.FluentUI.AspNetCore.Components.ButtonAppearance.Primary);
            // The callback is bound to this component, so Blazor re-renders it when ActivateAsync
            // first yields and again when it finishes; that is how the _busy spinner and any new
            // _error reach the screen.
            __builder2.AddComponentParameter(33, "OnClick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ActivateAsync));
            __builder2.AddComponentParameter(34, "Loading", _busy);
            __builder2.AddAttribute(35, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddMarkupContent(36, "\r\n            Activer\r\n        ");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
       
    /// <summary>
    /// Supplied by the enclosing dialog; it is set to default! only for nullability, so every use
    /// assumes the cascade is present.
    /// </summary>
    [Microsoft.AspNetCore.Components.CascadingParameter] public Microsoft.FluentUI.AspNetCore.Components.IDialogInstance Dialog { get; set; } = default!;
    private string? _error; private bool _busy;

    /// <summary>
    /// Cancelling gives the caller a cancelled result rather than an Ok result, so no license
    /// object comes back.
    /// </summary>
    private Task CancelAsync() => Dialog.CancelAsync();

    private async Task ActivateAsync()
    {
        // Empty or whitespace-only input is rejected before any network call and leaves _busy
        // false; for example, "   " shows the format hint and the button never shows loading.
        if (string.IsNullOrWhiteSpace(_code)) { _error = "Saisissez le code d'activation (format XXXX-XXXX-XXXX)."; return; }
        _busy = true; _error = null;
        try
        {
            // Trimming turns " 1234-5678-9012 " into "1234-5678-9012". The second argument is
            // always null, and the third element of the returned tuple is discarded.
            // ConfigureAwait(true) resumes on the captured context, so the field updates and the
            // dialog close run where the renderer expects them.
            var (dto, err, _) = await Api.RedeemDesktopLicenseAsync(_code.Trim(), null, Surface).ConfigureAwait(true);
            // A null object means the redeem failed. The message returned with it is shown when
            // there is one; otherwise a generic invalid, already used or expired message appears.
            if (dto is null) { _error = err ?? "Code invalide, déjà utilisé ou expiré. Vérifiez votre saisie."; }
            else { await Dialog.CloseAsync(Microsoft.FluentUI.AspNetCore.Components.DialogResult.Ok(dto)); }
        }
        catch { _error = "Connexion au serveur impossible. Vérifiez votre connexion Internet."; }
        // Runs after success, failure and any exception alike, because the catch turns every
        // exception into the connection message; on success the dialog is already closing when the
        // flag resets.
        _busy = false;
    }


    [Microsoft.AspNetCore.Components.Inject] private dorsaZo.Web.UI.Services.WebApiClient Api { get; set; } = default!;
    /// <summary>
    /// Passed unchanged as the third argument to RedeemDesktopLicenseAsync, and it stays "desktop"
    /// when the caller sets nothing.
    /// </summary>
    [Microsoft.AspNetCore.Components.Parameter] public string Surface { get; set; } = "desktop";

    /// <summary>
    /// Holds the text as typed; its starting empty value is rejected by the whitespace check in
    /// ActivateAsync.
    /// </summary>
    string _code = "";
}
