using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// The one verdict on what this station may do, from its verified licence only.
/// </summary>
public static class LicenseGating
{
    /// <summary>A verified desktop licence (DesktopLocal or DesktopCloud) within its term or grace days.</summary>
    public static bool IsDesktopEntitled(DesktopCloudConfig? cfg, LicenseVerifier v)
        => EntitledPayload(cfg, v) is not null;

    /// <summary>Mirroring to the cloud comes with DesktopCloud only.</summary>
    public static bool IsCloudMirrorEnabled(DesktopCloudConfig cfg, LicenseVerifier v)
        => EntitledPayload(cfg, v) is { } p && LicenseProducts.BaseKind(p.LicenseKind) == LicenseProducts.DesktopCloud;

    /// <summary>The payload of the station's licence when it entitles the desktop, else null.</summary>
    internal static CloudLicensePayload? EntitledPayload(DesktopCloudConfig? cfg, LicenseVerifier v)
    {
        if (cfg is null) return null;
        var evaluation = v.EvaluateBlob(cfg.LicenseBlob, cfg.LicenseKind, cfg.DeviceId ?? "", cfg.LastServerTimeUtc);
        return evaluation?.State is LicenseState.Valid or LicenseState.Warning
            && evaluation.Payload is CloudLicensePayload p
            && p.LicenseStatus != "none"
            && LicenseProducts.BaseKind(p.LicenseKind) is LicenseProducts.DesktopLocal or LicenseProducts.DesktopCloud
            ? p : null;
    }
}
