using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Desktop.Services;

public class LicenseService(DesktopDbContext db, LicenseVerifier verifier)
{
    /// <summary>
    /// The kind (DesktopLocal or DesktopCloud) of this station's verified licence and whether it is
    /// a trial; a null kind when no licence entitles it.
    /// </summary>
    public (string? Kind, bool Trial) Entitlement()
    {
        var payload = LicenseGating.EntitledPayload(db.CloudConfigs.Find(1), verifier);
        return payload is null ? (null, false) : (LicenseProducts.BaseKind(payload.LicenseKind), payload.IsTrial);
    }
}
