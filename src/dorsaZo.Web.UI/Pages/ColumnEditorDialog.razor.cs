/*
 * Lets the user choose which columns to export and in what order, inside a dialog whose Fluent UI
 * markup is built by hand in a render tree. OnInitialized fills Items from AllColumns and ticks
 * those also in Preselected. Drag updates reorder Items through HandleSort, and each checkbox
 * writes straight into its own item. Apply closes the dialog with the ticked names in their
 * current order, and Cancel closes it through the cascading dialog instance. Reset rebuilds Items
 * from the parameters and deletes a localStorage key derived from DataType.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;

namespace dorsaZo.Web.UI.Pages;

public class ColumnEditorDialog : ComponentBase
{
    /// <summary>
    /// Per-row state: Name is what Apply returns and DisplayName is what the row shows; Reset fills
    /// both with the same column name.
    /// </summary>
    public class ColumnItem
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsSelected { get; set; }
    }

    [CascadingParameter] public IDialogInstance Dialog { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>Type de données (pour la clé localStorage).</summary>
    [Parameter] public string DataType { get; set; } = "Ventes";
    [Parameter] public string[] AllColumns { get; set; } = Array.Empty<string>();
    /// <summary>Colonnes pré‑sélectionnées.</summary>
    [Parameter] public string[] Preselected { get; set; } = Array.Empty<string>();

    /// <summary>
    /// The order of this list is the export order, and it is the only state the dialog keeps; Reset
    /// swaps in a new list rather than editing this one.
    /// </summary>
    private List<ColumnItem> Items = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentDialogBody>(0);
        builder.AddAttribute(1, "TitleTemplate", (RenderFragment)(title => title.AddMarkupContent(2, "Choisir les colonnes")));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderBody);
        // The action area holds the three buttons built by RenderActions.
        builder.AddAttribute(36, "ActionTemplate", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(4);
        builder.AddAttribute(5, "Orientation", Orientation.Vertical);
        builder.AddAttribute(6, "VerticalGap", "8px");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<FluentText>(8);
            content.AddAttribute(9, "Color", Color.Neutral);
            content.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(11, "Cochez les colonnes à exporter et glissez-déposez pour les ordonner.")));
            content.CloseComponent();

            content.OpenComponent<FluentSortableList<ColumnItem>>(13);
            content.AddAttribute(14, "Items", Items);
            content.AddAttribute(15, "Handle", true);
            // The sortable list only reports the move, so HandleSort must reorder Items itself or
            // the new order is lost on the next render.
            content.AddAttribute(16, "OnUpdate", EventCallback.Factory.Create<FluentSortableListEventArgs>(this, HandleSort));
            content.AddAttribute(17, "ItemTemplate", (RenderFragment<ColumnItem>)RenderItem);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private RenderFragment RenderItem(ColumnItem context) => builder =>
    {
        builder.OpenComponent<FluentStack>(18);
        builder.AddAttribute(19, "Orientation", Orientation.Horizontal);
        builder.AddAttribute(20, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(21, "HorizontalGap", "8px");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<FluentIcon<Icons.Regular.Size20.LineHorizontal3>>(23);
            row.AddAttribute(24, "Value", new Icons.Regular.Size20.LineHorizontal3());
            row.AddAttribute(25, "Class", "sortable-grab");
            row.AddAttribute(26, "Style", "cursor:grab;color:var(--colorNeutralStrokeAccessible);");
            row.CloseComponent();

            row.OpenComponent<FluentCheckbox>(28);
            row.AddAttribute(29, "Value", context.IsSelected);
            // Selection lives on the item object, not its position, so a ticked column stays
            // ticked after it is dragged elsewhere.
            row.AddAttribute(30, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => context.IsSelected = value));
            // Fluent input components use this expression to identify the bound field, alongside
            // Value and ValueChanged.
            row.AddAttribute(31, "ValueExpression", (Expression<Func<bool>>)(() => context.IsSelected));
            row.CloseComponent();

            row.OpenComponent<FluentText>(33);
            row.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, context.DisplayName)));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentButton>(37);
        builder.AddAttribute(38, "Appearance", ButtonAppearance.Outline);
        builder.AddAttribute(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(41, "Réinitialiser")));
        builder.CloseComponent();

        builder.OpenComponent<FluentButton>(43);
        builder.AddAttribute(44, "Appearance", ButtonAppearance.Subtle);
        builder.AddAttribute(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(label => label.AddContent(47, "Annuler")));
        builder.CloseComponent();

        builder.OpenComponent<FluentButton>(49);
        builder.AddAttribute(50, "Appearance", ButtonAppearance.Primary);
        builder.AddAttribute(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(label => label.AddContent(53, "Appliquer")));
        builder.CloseComponent();
    }

    protected override void OnInitialized() => Reset();

    private void Reset()
    {
        // Rows follow AllColumns order, and the order of Preselected is ignored; with AllColumns
        // [A,B,C] and Preselected [C], the rows are A, B, C with only C ticked.
        Items = AllColumns.Select(n => new ColumnItem
        {
            Name = n,
            DisplayName = n,
            IsSelected = Preselected.Contains(n)
        }).ToList();
    }

    private async Task ResetAsync()
    {
        Reset();
        // DataType is compared case-insensitively, so "Ventes" or "VENTES" both map to the fixed
        // v2 key, while "Stock" gives "export_columns_stock".
        var key = DataType.ToLowerInvariant() == "ventes"
                     ? "export_columns_ventes_v2"
                     : $"export_columns_{DataType.ToLowerInvariant()}";
        await JS.InvokeVoidAsync("localStorage.removeItem", key);
        // The dialog stays open, and a re-render is requested so the rebuilt Items list reaches
        // the sortable list.
        StateHasChanged();
    }

    private async Task CancelAsync()
    {
        await Dialog.CancelAsync();
    }

    private async Task ApplyAsync()
    {
        // Unticked rows are dropped while the dragged order is kept: rows B (ticked), A, C
        // (ticked) yield ["B","C"], and with nothing ticked an empty array is still returned as
        // Ok.
        var selectedColumns = Items
                                .Where(i => i.IsSelected)
                                .Select(i => i.Name)
                                .ToArray();
        await Dialog.CloseAsync(DialogResult.Ok(selectedColumns));
    }

    private void HandleSort(FluentSortableListEventArgs args)
    {
        // Removing before inserting makes NewIndex refer to the shortened list: on [A,B,C], a move
        // from 0 to 2 gives [B,C] and then [B,C,A].
        var item = Items[args.OldIndex];
        Items.RemoveAt(args.OldIndex);
        Items.Insert(args.NewIndex, item);
    }
}
