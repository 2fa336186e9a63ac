/*
 * Collects ten snake_case error-code strings as compile-time constants so every user shares one
 * spelling; being const, their values are copied into callers at build time.
 */
namespace dorsaZo.Shared;

public static class OtpErrors
{
    public const string InvalidPhone = "invalid_phone";
    public const string TooSoon = "too_soon";
    public const string RateLimited = "rate_limited";
    public const string Disabled = "disabled";
    public const string NoSender = "no_sender";
    public const string Unavailable = "unavailable";
    public const string NoCode = "no_code";
    public const string Expired = "expired";
    public const string Mismatch = "mismatch";
    public const string TooManyAttempts = "too_many_attempts";
}
