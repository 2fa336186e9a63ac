/*
 * Immutable display state of the licence card, whose defaults describe an unverified licence;
 * LicenseCardModelBuilder derives every other card by copying it with with-expressions and
 * overriding only some fields.
 */
namespace dorsaZo.Web.UI.Services;

public sealed record LicenseCardModel
{
    public string OfferClass { get; init; } = "none";
    public bool GoldName { get; init; }
    public string BadgeClass { get; init; } = "";
    public string PlanName { get; init; } = "Licence";
    public string PlanSubtitle { get; init; } = "";
    public string BadgeText { get; init; } = "Non vérifié";
    public bool ShowBar { get; init; }
    public int BarPct { get; init; }
    public bool LowRemaining { get; init; }
    public string MainText { get; init; } = "État non vérifié";
    public string RightText { get; init; } = "";
    public bool CloudIcon { get; init; }
}
