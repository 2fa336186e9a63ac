/*
 * Holds the data exchanged between a mobile device and the cloud for two flows: joining an account
 * with a pairing code, and confirming a phone number with a one-time code. A pairing code comes
 * back with its expiry, and its status can be polled for use or expiry. The same code is then sent
 * back together with the device identity and its SIM cards. OTP requests report sending and retry
 * timing, and verification reports the attempts left.
 */
using System.Text.Json;

namespace dorsaZo.Shared.Dtos;

// ─── Mobile ↔ Cloud : Pairing device + licence ────────────────────────

public class PairingCodeResponse
{
    public string Code { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}

public class PairingCodeStatusResponse
{
    public bool IsUsed { get; set; }
    public bool IsExpired { get; set; }
}

public class JoinAccountRequest
{
    public string PairingCode { get; set; } = "";
    public string DeviceMediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string KioskName { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a device with no SIM cards serializes as [] rather than null.
    /// </summary>
    public List<SimInfoDto> Sims { get; set; } = new();
}

public class DeviceInfoDto
{
    public string MediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string KioskName { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime PairedAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public List<SimInfoDto> Sims { get; set; } = new();
    public int PendingCount { get; set; }
    public int SalesToday { get; set; }
}

// ─── Vérification du téléphone par code OTP ───────────────────────────

public class OtpRequestDto
{
    public string Phone { get; set; } = "";
}

public class OtpRequestResult
{
    public bool Sent { get; set; }
    /// <summary>
    /// Both counts are in seconds and stay 0 unless the server sets them.
    /// </summary>
    public int ExpiresInSeconds { get; set; }
    public string? DevCode { get; set; }
    public string? Error { get; set; }
    public int RetryAfterSeconds { get; set; }
    /// <summary>
    /// Defaults to "CYMEVO" when the server sends no sender id.
    /// </summary>
    public string SenderId { get; set; } = "CYMEVO";
    public string SmsBody { get; set; } = "";
}

public class OtpVerifyRequest
{
    public string Phone { get; set; } = "";
    public string Code { get; set; } = "";
}

public class OtpVerifyResult
{
    public bool Verified { get; set; }
    public int AttemptsLeft { get; set; }
    public string? Error { get; set; }
}
