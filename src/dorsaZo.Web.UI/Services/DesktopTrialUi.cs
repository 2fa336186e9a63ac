/*
 * Decides whether a license card shows a trial button and what it says, from the account license
 * status and the card's kind. Ownership checks compare the base kind from
 * LicenseProducts.BaseKind, while trial checks compare the raw kind.
 */
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Web.UI.Services;

public static class DesktopTrialUi
{
    /// <summary>
    /// A missing status or the status "none" means the account has no license or trial yet.
    /// </summary>
    public static bool CanStartTrial(AccountLicenseDto? status)
        => status is null || status.Status == "none";

    /// <summary>
    /// True only during a trial of a different kind. A null LicenseKind compares as an empty
    /// string.
    /// </summary>
    public static bool CanSwitchTrial(AccountLicenseDto? status, string kind)
        => status is not null
            && status.Status == "trial"
            && kind != (status.LicenseKind ?? "");

    public static bool IsTrialCurrent(AccountLicenseDto? status, string kind)
        => status is not null
            && status.Status == "trial"
            && kind == (status.LicenseKind ?? "");

    static string BaseKind(string kind) => LicenseProducts.BaseKind(kind);

    /// <summary>Compte possédant l'offre locale desktop.</summary>
    public static bool IsLocalOnlyOwner(AccountLicenseDto? status)
        => status is not null
        && BaseKind(status.LicenseKind ?? "") == "DesktopLocal";

    /// <summary>Compte déjà propriétaire de l'offre Cloud mobile.</summary>
    public static bool IsMobileCloudAccount(AccountLicenseDto? status)
        => status is not null
        && BaseKind(status.LicenseKind ?? "") == "MobileCloud";

    public static bool IsDesktopOwned(AccountLicenseDto? status)
        => status is not null
        && (BaseKind(status.LicenseKind ?? "") == "DesktopLocal"
            || BaseKind(status.LicenseKind ?? "") == "DesktopCloud");

    /// <summary>
    /// The button is shown to accounts with no license, to trials of another kind, to DesktopLocal
    /// owners on a DesktopCloud card, and on the card of the current trial.
    /// </summary>
    public static bool ShowTrialButton(AccountLicenseDto? status, string kind)
        => CanStartTrial(status) || CanSwitchTrial(status, kind)
        || (BaseKind(kind) == "DesktopCloud" && IsLocalOnlyOwner(status))
        || (status is not null && status.Status == "trial"
            && kind == status.LicenseKind);

    /// <summary>
    /// The current trial takes priority, then a switchable trial. Everyone else, DesktopLocal
    /// owners included, gets the free-trial label.
    /// </summary>
    public static string TrialButtonLabel(AccountLicenseDto? status, string kind)
        => status is not null
           && status.Status == "trial"
           && kind == status.LicenseKind
            ? "Essai en cours"
            : CanSwitchTrial(status, kind)
                ? "Basculer l'essai"
                : "Essayer gratuitement";
}
