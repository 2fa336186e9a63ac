/*
 * Checks that a licence signed with a freshly generated key is judged invalid, that a missing
 * licence counts as none, and that stored licence fields alone grant no entitlement.
 */
using System.Security.Cryptography;
using System.Text.Json;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Tests.Desktop;

public class LicenseTests
{
    /// <summary>A licence that would entitle this station, signed with a key of our own.</summary>
    private static SignedLicense Forged()
    {
        // The payload claims an active DesktopCloud licence for station-1, valid for the next 30
        // days, so only its signature can make it fail.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new CloudLicensePayload
        {
            LicenseKind = LicenseProducts.DesktopCloud,
            LicenseStatus = "active",
            IssuedAt = DateTime.UtcNow.AddDays(-1),
            ExpiresAt = DateTime.UtcNow.AddDays(30),
            MachineId = "station-1",
        }, LicenseJson.Options);
        // A new P-256 key on each call; the signature covers the exact payload bytes that are then
        // Base64-encoded.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new SignedLicense
        {
            Payload = Convert.ToBase64String(payload),
            Signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)),
        };
    }

    [Fact]
    public void Evaluate_RefusesAnySignature_AndAbsentBlobIsNone()
    {
        var verifier = new LicenseVerifier();

        var forged = verifier.Evaluate(Forged(), LicenseProducts.DesktopCloud, "station-1", null);
        Assert.Equal(LicenseState.Invalid, forged.State);
        Assert.Null(forged.Payload);

        Assert.Equal(LicenseState.None, verifier.Evaluate(null, LicenseProducts.DesktopCloud, "station-1", null).State);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Entitlement_NoKindWithoutVerifiedLicence(bool withForgedBlob)
    {
        using var db = TestDb.Create();
        // The row claims an active DesktopCloud licence for this device; the blob, when present,
        // is stored as JSON with the same options used to build it.
        var cfg = new DesktopCloudConfig
        {
            Id = 1, DeviceId = "station-1", LicenseKind = LicenseProducts.DesktopCloud, LicenseStatus = "active",
            LicenseBlob = withForgedBlob ? JsonSerializer.Serialize(Forged(), LicenseJson.Options) : null,
        };
        db.CloudConfigs.Add(cfg);
        db.SaveChanges();
        var verifier = new LicenseVerifier();

        // Whether the blob is absent or forged, no kind is granted and both gates stay closed.
        Assert.Equal((null, false), new LicenseService(db, verifier).Entitlement());
        Assert.False(LicenseGating.IsDesktopEntitled(cfg, verifier));
        Assert.False(LicenseGating.IsCloudMirrorEnabled(cfg, verifier));
    }
}
