using System.Security.Cryptography;
using System.Text.Json;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// A licence as the cloud issues it (AccountLicenseDto.LicenseBlob, kept in
/// DesktopCloudConfig.LicenseBlob, JSON with <see cref="LicenseJson.Options"/>): the payload, a
/// <see cref="CloudLicensePayload"/> in JSON encoded in base64, and the vendor's signature of
/// those bytes, in base64.
/// </summary>
public class SignedLicense
{
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
}

/// <summary>
/// None: no licence. Valid: within its term. Warning: past its term, in its grace days. Blocked:
/// grace over. Invalid: not signed by the vendor, or for another product or station.
/// Shown lower-cased as LicenseStatusDto.State.
/// </summary>
public enum LicenseState { None, Valid, Warning, Blocked, Invalid }

public class LicenseEvaluation
{
    /// <summary>Null unless the signature verified.</summary>
    public LicensePayload? Payload { get; init; }
    public LicenseState State { get; init; }
    public int DaysRemaining { get; init; }
    public int GraceDaysRemaining { get; init; }
}

/// <summary>
/// Verifies a signed licence against the vendor's public key and dates it.
/// </summary>
public class LicenseVerifier
{
    /// <summary>
    /// The vendor's public key (ECDSA P-256, SubjectPublicKeyInfo). It is not part of this
    /// repository and none may be made, configured or read: it stays empty, so no signature
    /// verifies and every licence evaluates as Invalid.
    /// </summary>
    private static readonly byte[] VendorPublicKey = [];

    /// <summary>
    /// Evaluates a licence as stored (DesktopCloudConfig.LicenseBlob); null when none is stored or
    /// it is not readable JSON.
    /// </summary>
    public LicenseEvaluation? EvaluateBlob(string? blobJson, string? product, string deviceId, DateTime? lastServerTimeUtc)
    {
        if (string.IsNullOrEmpty(blobJson)) return null;
        try
        {
            return Evaluate(JsonSerializer.Deserialize<SignedLicense>(blobJson, LicenseJson.Options), product, deviceId, lastServerTimeUtc);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public LicenseEvaluation Evaluate(SignedLicense? signed, string? product, string deviceId, DateTime? lastServerTimeUtc)
    {
        if (signed is null || string.IsNullOrEmpty(signed.Payload))
            return new LicenseEvaluation { State = LicenseState.None };
        if (!SignatureVerifies(signed))
            return new LicenseEvaluation { State = LicenseState.Invalid };

        CloudLicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<CloudLicensePayload>(Convert.FromBase64String(signed.Payload), LicenseJson.Options);
        }
        catch (JsonException)
        {
            payload = null;
        }
        if (payload is null)
            return new LicenseEvaluation { State = LicenseState.Invalid };
        // A licence of another product, or bound to another station, is not valid here.
        if ((!string.IsNullOrEmpty(product) && LicenseProducts.BaseKind(payload.LicenseKind) != LicenseProducts.BaseKind(product))
            || (!string.IsNullOrEmpty(payload.MachineId) && payload.MachineId != deviceId))
            return new LicenseEvaluation { Payload = payload, State = LicenseState.Invalid };

        // The later of this clock and the last server time, so turning the clock back gains nothing.
        var now = lastServerTimeUtc > DateTime.UtcNow ? lastServerTimeUtc.Value : DateTime.UtcNow;
        // Grace counts from expiry, or from the lapse or revocation the cloud recorded.
        var end = payload.LicenseStatus is "expired" or "revoked"
            ? payload.GraceStartedAt ?? payload.IssuedAt
            : payload.ExpiresAt;
        var graceEnd = end.AddDays(payload.GracePeriodDays);
        return new LicenseEvaluation
        {
            Payload = payload,
            State = now <= end ? LicenseState.Valid : now <= graceEnd ? LicenseState.Warning : LicenseState.Blocked,
            DaysRemaining = DaysUntil(end, now),
            GraceDaysRemaining = DaysUntil(graceEnd, now),
        };
    }

    private static bool SignatureVerifies(SignedLicense signed)
    {
        if (VendorPublicKey.Length == 0) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(VendorPublicKey, out _);
            return key.VerifyData(Convert.FromBase64String(signed.Payload),
                Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static int DaysUntil(DateTime end, DateTime now)
        => (int)Math.Max(0, Math.Ceiling((end - now).TotalDays));
}
