namespace dorsaZo.Shared.Dtos;

// DTOs pour les endpoints côté desktop (/api/device/*).

/// <summary>Réponse d'un QR de pairing device-à-device (desktop → mobile).</summary>
public class DeviceLinkQrResponse
{
    /// <summary>
    /// Opaque pairing token; the mobile sends it back unchanged in DeviceLinkRequest.Token to
    /// complete the link.
    /// </summary>
    public string Token { get; set; } = "";
    public string QrContent { get; set; } = "";
    public string QrCodeBase64 { get; set; } = ""; // PNG encodé en base64 (data URI côté client)
}

/// <summary>Requête de création d'un QR de pairing.</summary>
public class DeviceLinkQrRequest
{
    /// <summary>
    /// Optional; null is allowed and the DTO defines no default name.
    /// </summary>
    public string? DeviceName { get; set; }
}

/// <summary>Requête de pairing device-à-device acceptée côté desktop.</summary>
public class DeviceLinkRequest
{
    public string Token { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
}

/// <summary>Demande de connexion depuis un mobile au desktop (avant tout sign-in cloud).</summary>
public class FromDesktopRequest
{
    /// <summary>
    /// Optional alias sent alongside Phone; null leaves identification to Phone and PinHash alone.
    /// </summary>
    public string? LoginAlias { get; set; }
    public string Phone { get; set; } = "";
    /// <summary>
    /// Carries a PIN hash, never the raw PIN; every login and account DTO here follows the same
    /// rule.
    /// </summary>
    public string PinHash { get; set; } = "";
    public string DesktopDeviceId { get; set; } = "";
}
