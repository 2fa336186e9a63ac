/*
 * Renders the progress rail for the activation pages as a fixed header followed by one row per
 * entry of a three-entry step table. Each row's CSS state and badge come from comparing the row
 * index with Step: rows before it are checked, the row equal to it is highlighted, and later rows
 * show their number.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using Checkmark = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Checkmark;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Repère de progression des pages d'<b>activation</b> — compte → offre →
/// terminé. Les étapes passées sont cochées, l'étape en cours est mise en
/// avant, les suivantes restent à venir.
/// </summary>
public class ActivationRail : ComponentBase
{
    /// <summary>Étape en cours (index à partir de 0) : celles d'avant sont cochées, celles d'après à venir.</summary>
    [Parameter]
    public int Step { get; set; }

    /// <summary>
    /// Rows render in array order, and Step is compared against these indices, so inserting an
    /// entry shifts which rows count as done.
    /// </summary>
    private static readonly (string Title, string Hint)[] Steps =
    {
        ("Votre compte", "Numéro et code PIN"),
        ("Votre offre", "Essai ou licence"),
        ("Activation", "Tout est prêt")
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rl");
        builder.AddMarkupContent(2, "<div class=\"rl-logo\"><span class=\"rl-logo-ic\"><img src=\"_content/dorsaZo.Web.UI/img/logo.svg\" alt=\"dorsaZo\" width=\"26\" height=\"26\"></span> <b>cymeVo<em>POS</em></b></div>");
        builder.AddMarkupContent(3, "<div class=\"rl-tag\">Le cahier de vos ventes, dans votre poche</div>");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rl-steps");
        for (var i = 0; i < Steps.Length; i++)
        {
            // With Step = 1, row 0 gets "done", row 1 gets "on" and row 2 gets an empty state.
            // With Step = 3 or more every row is "done" and none is "on"; a negative Step leaves
            // every row pending.
            var state = i < Step ? "done" : i == Step ? "on" : "";

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "rl-s " + state);

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "rl-n");
            // Uses the same test as the "done" state, so a checked badge always goes with the done
            // style.
            if (i < Step)
            {
                builder.OpenComponent<FluentIcon<Checkmark>>(10);
                builder.AddComponentParameter(11, "Value", new Checkmark());
                builder.CloseComponent();
            }
            else
            {
                // Shows a 1-based position, so index 2 displays as 3.
                builder.AddContent(12, i + 1);
            }
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.OpenElement(14, "b");
            builder.AddContent(15, Steps[i].Title);
            builder.CloseElement();
            builder.OpenElement(16, "span");
            builder.AddContent(17, Steps[i].Hint);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
