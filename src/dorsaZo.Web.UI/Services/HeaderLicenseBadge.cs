/*
 * Turns a subscription status into header badge text: the offer's display name, plus a days-left
 * label for trials. Build returns null unless the account license has one of the three recognised
 * base kinds and a status of trial, active or grace.
 */
using dorsaZo.Shared.Dtos;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Linq;

namespace dorsaZo.Web.UI.Services;

public sealed record HeaderBadges(string OfferText, BadgeColor OfferColor, string? TrialText, BadgeColor TrialColor);

public static class HeaderLicenseBadge
{
    public const string BadgeStyle = "font-size:10px;padding:2px 6px;margin-left:8px;";

    public static HeaderBadges? Build(SubscriptionStatusDto? status)
    {
        var acc = status?.AccountLicense;
        if (acc is null) return null;
        var kind = LicenseProducts.BaseKind(acc.LicenseKind ?? "");
        if (kind is not ("MobileCloud" or "DesktopLocal" or "DesktopCloud"))
            return null;
        if (acc.Status is not ("trial" or "active" or "grace"))
            return null;

        var offerText = LicenseProducts.DisplayName(acc.LicenseKind ?? "");
        var trialText = acc.IsTrial ? TrialLabel(acc) : null;
        return new HeaderBadges(offerText, BadgeColor.Subtle, trialText, BadgeColor.Warning);
    }

    /// <summary>
    /// The trial end falls back to ExpiresAt here, and to CurrentPeriodEndsAt in the account
    /// overload.
    /// </summary>
    public static string TrialLabel(LicenseStatusDto? desktop)
        => TrialLabel(desktop?.TrialEndsAt ?? desktop?.ExpiresAt);

    public static string TrialLabel(AccountLicenseDto? acc)
        => TrialLabel(acc?.TrialEndsAt ?? acc?.CurrentPeriodEndsAt);

    static string TrialLabel(System.DateTime? endsAt)
    {
        // Partial days round up and past dates clamp to zero, so 1.2 days left shows 2 and an
        // ended trial shows 0. A missing end date also shows 0.
        var daysLeft = endsAt.HasValue
            ? Math.Max(0, (int)Math.Ceiling((endsAt.Value - DateTime.UtcNow).TotalDays))
            : 0;
        return $"Essai · {daysLeft} j restant(s)";
    }
}
