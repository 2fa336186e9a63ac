using System.Text;
using System.Text.RegularExpressions;

namespace dorsaZo.Shared;

// OTP dorsaZo.
public static class OtpSms
{
    public const string SenderId = "CYMEVO";
    public const int CodeLength = 4;
    public const int TtlMinutes = 5;
    public const int EchoMaxLength = 60;

    // Code extrait du corps : « code » ou « code est », puis 4 à 6 chiffres.
    private static readonly Regex CodePattern = new(
        @"code\s*(?:est)?\s*[:\-]?\s*(\d{" + CodeLength + @",6})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// TtlMinutes is quoted in the text, so changing it changes the SMS. A null code leaves "votre
    /// code est ." with no digits.
    /// </summary>
    public static string Build(string? code)
    {
        return $"dorsaZo : votre code est {code}. "
             + $"Valable {TtlMinutes} minutes. Ne le partagez pas.";
    }

    public static string? TryExtractCode(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        // Takes 4 to 6 digits greedily: "code est 123456" yields "123456", and fewer than 4 digits
        // give null. The word "code" is matched ignoring case.
        var m = CodePattern.Match(body);
        return m.Success ? m.Groups[1].Value : null;
    }

    // L'opérateur peut renvoyer l'expéditeur avec un suffixe numérique :
    // "CYMEVO63977" au lieu de "CYMEVO". Seul un suffixe de chiffres est accepté,
    // un simple préfixe pourrait usurper un autre expéditeur.
    public static bool IsExpectedSender(string? address)
    {
        // Spaces and punctuation are dropped and letters uppercased first. So "cymevo-63977" is
        // accepted as "CYMEVO63977", while "CYMEVOX" is rejected.
        var normalized = NormalizeSender(address);
        if (normalized.Length == 0) return false;
        if (normalized == SenderId) return true;
        return normalized.Length > SenderId.Length
            && normalized.StartsWith(SenderId, StringComparison.Ordinal)
            && normalized[SenderId.Length..].All(char.IsAsciiDigit);
    }

    // Les numéros sont comparés sous forme de chiffres bruts. L'opérateur renvoie parfois
    // une origine internationale (+261...) pour une saisie locale (03...). On réduit donc les
    // deux formes à leur forme locale 0... ; sans quoi la comparaison échoue silencieusement
    // alors que le SMS est bien arrivé.
    public static string NormalizePhone(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        // Same 261 rewriting as LoginAliasRules.Digits. The ordinal comparison keeps the prefix
        // check independent of culture.
        return digits.StartsWith("261", StringComparison.Ordinal)
            ? "0" + digits[3..]
            : digits;
    }

    private static string NormalizeSender(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return "";

        var builder = new StringBuilder(address.Length);
        foreach (var ch in address.ToUpperInvariant())
        {
            // char.IsLetterOrDigit also keeps non-ASCII letters and digits.
            if (char.IsLetterOrDigit(ch)) builder.Append(ch);
        }
        return builder.ToString();
    }
}
