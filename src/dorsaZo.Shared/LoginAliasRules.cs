using System.Linq;
using System.Text.RegularExpressions;

namespace dorsaZo.Shared;

// Règles PARTAGÉES de l'identifiant de connexion RESELLER (alias choisi).
// Source unique : côté serveur on rejette une valeur d'alias invalide, côté client
// on valide AVANT d'appeler le serveur (UX immédiate). Ne pas dupliquer les regex.

public static partial class LoginAliasRules
{
    public const int MinLength = 3;
    public const int MaxLength = 20;

    // Caractères autorisés : a-z 0-9 . _ -
    [GeneratedRegex(@"^[a-z0-9._-]+$")]
    private static partial Regex AllowedPattern();

    // Refuse un format téléphone (pas d'alias) : 10 chiffres commençant par 0.
    [GeneratedRegex(@"^0[0-9]{9}$")]
    private static partial Regex PhoneLikePattern();

    // Normalisation entrée : trim + minuscules (la DB est en collation CI, mais on canonicalise).
    public static string Normalize(string? raw) => (raw ?? "").Trim().ToLowerInvariant();

    // Chiffres seuls du téléphone. Reformate le préfixe international malgache :
    // 261 34 00 000 00 → 0340000000. Ainsi, une saisie au format international est
    // reconnue comme un téléphone et jamais considérée comme un alias.
    public static string Digits(string? value)
    {
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        // Any digit run starting with 261 is rewritten, whatever its length. For example, "+261 34
        // 00 000 00" gives "0340000000".
        if (digits.StartsWith("261")) digits = "0" + digits[3..];
        return digits;
    }

    // Forme locale malgache à 10 chiffres (03xxxxxxxx). Utilisée pour décider automatiquement
    // qu'une saisie identifiant est un téléphone.
    public static bool IsPhone(string? value)
    {
        var digits = Digits(value);
        return digits.Length == 10 && digits.StartsWith("03");
    }

    /// <summary>
    /// Null or empty counts as valid because the alias is optional.
    /// </summary>
    public static bool IsValid(string? normalized)
        => string.IsNullOrEmpty(normalized) || Validate(normalized) is null;

    // Retourne null si valide, sinon le message d'erreur (commun client + serveur).
    public static string? Validate(string? normalized)
    {
        if (string.IsNullOrEmpty(normalized)) return null;
        if (normalized.Length is < MinLength or > MaxLength)
            return $"L'identifiant doit contenir entre {MinLength} et {MaxLength} caractères.";
        if (!AllowedPattern().IsMatch(normalized))
            return "L'identifiant ne peut contenir que des lettres, chiffres, « . », « _ » ou « - ».";
        // Any 10 digits starting with 0 are refused, not only 03, and so is whatever IsPhone reads
        // as a phone (digits with separators, the 261 prefix), as sign-in would never see it as an alias.
        if (PhoneLikePattern().IsMatch(normalized) || IsPhone(normalized))
            return "Cet identifiant ressemble à un numéro de téléphone.";
        return null;
    }
}
