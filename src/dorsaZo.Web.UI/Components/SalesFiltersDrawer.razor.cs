using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Side panel « Filtres » of the sales table. It edits the SalesFilterState the page hands it:
/// period tiles, custom bounds, operator, status and activity. Every change goes through the
/// state, which notifies the page; the panel closes on its buttons or when the page asks.
/// </summary>
public class SalesFiltersDrawer : ComponentBase, IDisposable
{
    /// <summary>
    /// Custom has no tile. When the state's period is Custom, no tile matches it and every tile
    /// renders as Outline.
    /// </summary>
    private static readonly SalesPeriod[] PresetPeriods =
        [SalesPeriod.Today, SalesPeriod.Yesterday, SalesPeriod.Last7Days, SalesPeriod.ThisMonth, SalesPeriod.All];
    /// <summary>
    /// The leading empty entry means no status filter and is labelled « Tous les statuts ». Only
    /// the non-empty values go through StatusLabel.
    /// </summary>
    private static readonly string[] StatusOptions = ["", "Success", "Pending", "Failed"];
    // The page sends "Mobile Money" as "mm" and any other activity as "etopup".
    private static readonly string[] ActivityOptions = ["", "Mobile Money", "eTopUp"];

    [CascadingParameter] public IDialogInstance Dialog { get; set; } = default!;
    /// <summary>
    /// OnInitialized and Dispose dereference State, so the page must always pass it. A missing
    /// value fails on the first subscription.
    /// </summary>
    [Parameter] public SalesFilterState State { get; set; } = null!;
    [Parameter] public List<string> Operators { get; set; } = [];

    protected override void OnInitialized()
    {
        // Each handler added here is removed in Dispose. Without that, the state would still hold
        // the panel and could redraw or close it after it is gone.
        State.Changed += OnStateChanged;
        State.CloseRequested += OnCloseRequested;
    }

    public void Dispose()
    {
        State.Changed -= OnStateChanged;
        State.CloseRequested -= OnCloseRequested;
    }

    // The page's own bar also changes the state, so the panel redraws on every change.
    private void OnStateChanged(bool debounce) => _ = InvokeAsync(StateHasChanged);
    private void OnCloseRequested() => _ = InvokeAsync(CloseAsync);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentDialogBody>(0);
        builder.AddAttribute(1, "TitleTemplate", (RenderFragment)(b => b.AddContent(0, "Filtres")));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(3, "ActionTemplate", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "VerticalGap", "16px");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderFields);
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        RenderSection(builder, 0, "Période", b =>
        {
            foreach (var period in PresetPeriods)
            {
                b.OpenComponent<FluentButton>(0);
                // Every tile is opened with sequence 0 inside the loop, so only the key lets the
                // renderer match each button to its period across renders.
                b.SetKey(period);
                b.AddComponentParameter(1, "Appearance", State.Period == period ? ButtonAppearance.Primary : ButtonAppearance.Outline);
                // A foreach variable is fresh on each pass, so each lambda keeps its own period.
                b.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.SetPeriod(period)));
                b.AddAttribute(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, State.LabelFor(period))));
                b.CloseComponent();
            }
        });

        RenderSection(builder, 1, "Période personnalisée", b =>
        {
            RenderDatePicker(b, 0, "Du", State.CustomFrom, State.SetCustomFrom, () => State.CustomFrom);
            RenderDatePicker(b, 1, "Au", State.CustomTo, State.SetCustomTo, () => State.CustomTo);
        });

        // The empty entry is placed first to mean « Tous les opérateurs ». The list therefore
        // still offers one choice when Operators is empty.
        RenderSelect(builder, 2, "Opérateur", Operators.Prepend(""), State.OperatorName,
            o => string.IsNullOrEmpty(o) ? "Tous les opérateurs" : o,
            v => State.OperatorName = v, () => State.OperatorName);
        RenderSelect(builder, 3, "Statut", StatusOptions, State.Status,
            s => string.IsNullOrEmpty(s) ? "Tous les statuts" : SalesFilterState.StatusLabel(s),
            v => State.Status = v, () => State.Status);
        RenderSelect(builder, 4, "Activité", ActivityOptions, State.Activity,
            a => string.IsNullOrEmpty(a) ? "Toutes les activités" : a,
            v => State.Activity = v, () => State.Activity);
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        // Reset leaves the panel open. Only « Fermer » or a close request from the state closes
        // it.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, State.Reset));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Réinitialiser")));
        builder.CloseComponent();
        builder.OpenComponent<FluentButton>(4);
        builder.AddComponentParameter(5, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Fermer")));
        builder.CloseComponent();
    }

    private static void RenderSection(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
    {
        // Each helper opens a region, so its fixed numbers stay local to the call.
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentText>(0);
        builder.AddComponentParameter(1, "Weight", TextWeight.Semibold);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, title)));
        builder.CloseComponent();
        builder.OpenComponent<FluentStack>(3);
        builder.AddComponentParameter(4, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(5, "HorizontalGap", "8px");
        builder.AddComponentParameter(6, "Wrap", true);
        builder.AddAttribute(7, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderDatePicker(RenderTreeBuilder builder, int sequence, string label, DateTime? value,
        Action<DateTime?> set, Expression<Func<DateTime?>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentDatePicker<DateTime?>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Width", "150px");
        builder.AddComponentParameter(3, "Value", value);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, set));
        builder.AddComponentParameter(5, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderSelect(RenderTreeBuilder builder, int sequence, string label, IEnumerable<string> items,
        string value, Func<string, string> text, Action<string> set, Expression<Func<string>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FluentSelect<string, string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Items", items);
        builder.AddComponentParameter(3, "OptionText", text);
        builder.AddComponentParameter(4, "Width", "100%");
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
        {
            // The empty entry stands for "all"; a cleared select may also send null.
            set(v ?? "");
            // The select setters assign plain properties, so the change is announced here, after
            // the value is stored, for the page and this panel to pick up.
            State.NotifyChanged();
        }));
        builder.AddComponentParameter(7, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Dialog comes from the cascade, so the panel must be shown inside a dialog; otherwise this
    /// call has nothing to close.
    /// </summary>
    private Task CloseAsync() => Dialog.CloseAsync();
}
