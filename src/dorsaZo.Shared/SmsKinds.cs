namespace dorsaZo.Shared;

// Valeurs autorisées de SmsPattern.Kind. Type volontairement STRING (et non enum) :
// une valeur inconnue ne doit pas faire échouer la désérialisation.
public static class SmsKinds
{
    public const string Sale = "Sale";                 // Vente (défaut historique)
    public const string Balance = "Balance";           // Ingestion solde uniquement
    public const string StockIn = "StockIn";           // Approvisionnement compte (aka reverse)
    public const string Ignore = "Ignore";             // SMS repéré mais sans action

    // Normalisée : null/vide (ancien client / motif créé avant migration) = Sale.
    public static string Normalize(string? kind) => string.IsNullOrWhiteSpace(kind) ? Sale : kind!;

    /// <summary>
    /// Only null or whitespace is mapped. Other values are compared as-is, so "sale" is neither
    /// Sale nor balance-only.
    /// </summary>
    public static bool IsSale(string? kind) => Normalize(kind) == Sale;

    // Balance et StockIn ne créent pas d'enregistrement Sale.
    public static bool IsBalanceOnly(string? kind)
    {
        // Ignore and any unknown kind return false here and also false from IsSale.
        var k = Normalize(kind);
        return k == Balance || k == StockIn;
    }
}
