using dorsaZo.Shared.Dtos;

namespace dorsaZo.Web.UI.Components;

/// <summary>
/// État du panneau « Filtres » du tableau des ventes.
///
/// Tout l'état des filtres vit ici et non dans des champs du composant page :
/// la page lit l'état en un seul point au lieu de le reconstituer champ par
/// champ.
/// </summary>
public sealed class SalesFilterState
{
    /// <summary>Délai de grâce avant d'interroger (<see cref="Changed"/> avec <c>debounce</c>).</summary>
    public const int SearchDebounceMs = 350;

    // ----- Période -----

    public SalesPeriod Period { get; set; } = SalesPeriod.Today;

    /// <summary>Bornes locales — <c>null</c> sur un côté signifie « ouverte ».</summary>
    public DateTime? CustomFrom { get; set; }
    public DateTime? CustomTo { get; set; }

    /// <summary>Vrai si l'utilisateur a saisi au moins une des deux bornes.</summary>
    public bool HasCustomPeriod => CustomFrom.HasValue || CustomTo.HasValue;

    /// <summary>
    /// Each filter counts at most once. The two custom bounds together count as one, and Period,
    /// DeviceName, OperationType and Search are not counted.
    /// </summary>
    public int AdvancedCount =>
        (string.IsNullOrEmpty(OperatorName) ? 0 : 1) +
        (string.IsNullOrEmpty(Status) ? 0 : 1) +
        (string.IsNullOrEmpty(Activity) ? 0 : 1) +
        (HasCustomPeriod ? 1 : 0);

    // ----- Pavés d'accès rapide du dialogue -----

    public void SetPeriod(SalesPeriod period)
    {
        // Picking a preset clears the custom bounds, so a later Custom period cannot pick up stale
        // dates.
        Period = period;
        CustomFrom = null;
        CustomTo = null;
        NotifyChanged();
    }

    /// <summary>
    /// Saisie d'une borne personnalisée. La borne prend effet immédiatement.
    /// Vider les deux bornes revient à « Aujourd'hui ».
    /// </summary>
    public void SetCustomFrom(DateTime? value)
    {
        CustomFrom = value;
        // The period is realigned before notifying, so subscribers never see bounds and Period
        // disagree.
        MirrorCustomPeriod();
        NotifyChanged();
    }

    /// <inheritdoc cref="SetCustomFrom"/>
    public void SetCustomTo(DateTime? value)
    {
        CustomTo = value;
        MirrorCustomPeriod();
        NotifyChanged();
    }

    /// <summary>
    /// Aligne le pavé actif sur le couple de bornes : période personnalisée
    /// dès qu'une borne est saisie, « Aujourd'hui » sinon.
    /// </summary>
    private void MirrorCustomPeriod() =>
        Period = HasCustomPeriod ? SalesPeriod.Custom : SalesPeriod.Today;

    // ----- Notification -----

    /// <summary>
    /// Prévient l'abonné que l'état a bougé ; <paramref name="debounce"/>
    /// reporte l'interrogation pour la recherche texte.
    /// </summary>
    public event Action<bool>? Changed;

    /// <summary>
    /// debounce is true only for text search. Subscribers are expected to wait SearchDebounceMs
    /// before querying in that case.
    /// </summary>
    public void NotifyChanged(bool debounce = false) => Changed?.Invoke(debounce);

    /// <summary>
    /// Demande à la page de fermer le panneau.
    /// </summary>
    public event Action? CloseRequested;

    public void RequestClose() => CloseRequested?.Invoke();

    /// <summary>
    /// Efface tout, période et recherche comprises.
    /// </summary>
    public void Reset()
    {
        // Everything is reset first and notified only once, so a reset triggers a single query.
        Period = SalesPeriod.Today;
        CustomFrom = null;
        CustomTo = null;
        DeviceName = "";
        OperationType = "";
        OperatorName = "";
        Status = "";
        Activity = "";
        Search = "";
        NotifyChanged();
    }

    // ----- Période résolue -----

    /// <summary>
    /// Borne la période en <b>UTC</b> : les jours locaux de l'utilisateur
    /// sont ramenés en instants UTC.
    /// </summary>
    public (DateTime? From, DateTime? To) Range(DateTime nowLocal)
    {
        // Both bounds start as null, and a null bound means open on that side. Custom with no
        // bound typed therefore returns (null, null), the same as All.
        DateTime? from = null;
        DateTime? to = null;
        var today = nowLocal.Date;

        switch (Period)
        {
            case SalesPeriod.Today:
                from = today;
                // The upper bound is inclusive and ends one tick before tomorrow's midnight, so a
                // sale stamped exactly at midnight belongs to one day only.
                to = today.AddDays(1).AddTicks(-1);
                break;
            case SalesPeriod.Yesterday:
                from = today.AddDays(-1);
                to = today.AddTicks(-1);
                break;
            case SalesPeriod.Last7Days:
                // Today is included. If today is the 10th, the range runs from the 4th through the
                // 10th, which is seven days.
                from = today.AddDays(-6);
                to = today.AddDays(1).AddTicks(-1);
                break;
            case SalesPeriod.ThisMonth:
                // The first of the month is built without a Kind. ToUtc sets the Kind to Local
                // before converting.
                from = new DateTime(today.Year, today.Month, 1);
                to = today.AddDays(1).AddTicks(-1);
                break;
            case SalesPeriod.All:
                return (null, null);
            case SalesPeriod.Custom:
                // Only the date part of each custom bound counts, so any time of day the picker
                // sends is dropped.
                var cf = CustomFrom?.Date;
                var ct = CustomTo?.Date;
                // Bounds typed in reverse order are swapped rather than rejected. For example,
                // "from the 12th" and "to the 5th" give the 5th through the 12th.
                if (cf is { } f && ct is { } t && f > t)
                    (cf, ct) = (t, f);
                if (cf is { } start) from = start;
                // A typed upper bound covers its whole day, up to the last tick before the next
                // midnight.
                if (ct is { } end)
                    to = end.AddDays(1).AddTicks(-1);
                else if (from is not null)
                    // Borne haute non spécifiée : jusqu'à maintenant.
                    to = nowLocal;
                break;
        }

        return (ToUtc(from), ToUtc(to));
    }

    /// <summary>
    /// The value is treated as local time on the machine running this code, whatever its Kind, and
    /// then shifted to UTC. A null bound stays null.
    /// </summary>
    private static DateTime? ToUtc(DateTime? local) =>
        local.HasValue
            ? DateTime.SpecifyKind(local.Value, DateTimeKind.Local).ToUniversalTime()
            : null;

    // ----- Libellés (puces et pavés du dialogue) -----

    public string PeriodLabel => LabelFor(Period);

    public string LabelFor(SalesPeriod period) => period switch
    {
        SalesPeriod.Today => "Aujourd'hui",
        SalesPeriod.Yesterday => "Hier",
        SalesPeriod.Last7Days => "7 derniers jours",
        SalesPeriod.ThisMonth => "Ce mois",
        SalesPeriod.All => "Tout",
        _ => CustomLabel()
    };

    /// <summary>
    /// A null bound prints as empty in the interpolated string, so only the matching branch formats
    /// each date.
    /// </summary>
    private string CustomLabel() => (CustomFrom, CustomTo) switch
    {
        (not null, not null) => $"Du {CustomFrom:dd/MM} au {CustomTo:dd/MM}",
        (not null, null) => $"Depuis le {CustomFrom:dd/MM}",
        (null, not null) => $"Jusqu'au {CustomTo:dd/MM}",
        _ => "Période personnalisée"
    };

    /// <summary>
    /// Unknown codes fall through unchanged, so new server values still display, untranslated.
    /// </summary>
    public static string OperationLabel(string op) => op switch
    {
        "Transfer" => "Transfert",
        "Deposit" => "Dépôt",
        "Withdrawal" => "Retrait",
        "Purchase" => "Vente crédit",
        _ => op
    };

    public static string StatusLabel(string status) => status switch
    {
        "Success" => "Succès",
        "Pending" => "En attente",
        "Failed" => "Échec",
        _ => status
    };

    // ----- Valeurs brutes des champs -----

    public string DeviceName { get; set; } = "";
    public string OperationType { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Activity { get; set; } = "";
    public string Search { get; set; } = "";
}
