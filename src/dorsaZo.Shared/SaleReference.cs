using System;

namespace dorsaZo.Shared;

// Référence vente text-only : {Préfixe}{yyMMdd.HHmm}-{hh(id GUID dernier octet hex)}
//  ex. "MV240115.0800-3F" (suffixe hex 2 chars).
public static class SaleReference
{
    /// <summary>
    /// createdAt is formatted with the invariant culture and used as given, with no time-zone
    /// conversion. So the reference does not depend on device culture.
    /// </summary>
    public static string Create(string? serviceName, DateTime createdAt, Guid id)
    {
        var prefix = PrefixOf(serviceName);
        // Suffixe depuis le DERNIER octet du GUID (= derniers 2 chars du "N" hex), "00" si GUID nul.
        var suffix = id == Guid.Empty
            ? "00"
            : id.ToString("N")[^2..].ToUpperInvariant();
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0}{1:yyMMdd.HHmm}-{2}",
            prefix, createdAt, suffix);
    }

    // Préfixe : valeurs d'AUTORITÉ verbatim (PAS d'uppercase.substring(0,2)) :
    // MVola→MV, Orange Money→OM, Airtel Money→AM, E-Recharge→ER, Speed→SP, 2Toiamoi→T2 ;
    // inconnu → auto : initiales des 2 premiers mots + UPPERCASE (fallback "EF").
    private static string PrefixOf(string? serviceName)
    {
        var name = (serviceName ?? "").Trim();
        if (name.Length == 0) return "EF";

        // Matching ignores case and surrounding spaces, so " orange MONEY " gives "OM".
        return name.ToLowerInvariant() switch
        {
            "mvola"        => "MV",
            "orange money" => "OM",
            "airtel money" => "AM",
            "e-recharge"   => "ER",
            "speed"        => "SP",
            "2toiamoi"     => "T2",
            _              => Initials(name),
        };
    }

    /// <summary>
    /// Takes the first letters of the first two words: "Cash Point Plus" gives "CP". A single word
    /// gives one letter, for example "Cash" gives "C".
    /// </summary>
    private static string Initials(string name)
    {
        var initials = new System.Text.StringBuilder(2);
        foreach (var w in name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (w.Length == 0) continue;
            initials.Append(char.ToUpperInvariant(w[0]));
            if (initials.Length == 2) break;
        }
        return initials.Length == 0 ? "EF" : initials.ToString();
    }
}
