using dorsaZo.Shared.Dtos;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// Porte le détail de la transaction actuellement affichée.
///
/// Les composants qui consomment <see cref="Detail"/> s'abonnent à
/// <see cref="Changed"/> : changer le détail prévient donc tous les
/// panneaux concernés.
/// </summary>
public sealed class SaleDetailViewHolder
{
    private SaleDetailDto? _detail;

    public event Action? Changed;

    public SaleDetailDto? Detail
    {
        get => _detail;
        set
        {
            // The field is assigned before Changed fires, so handlers that read Detail see the new
            // value.
            _detail = value;
            Changed?.Invoke();
        }
    }
}
