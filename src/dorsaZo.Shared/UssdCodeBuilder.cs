namespace dorsaZo.Shared;

// Construit le code USSD d'une opération en remplaçant les placeholders du modèle.
// {montant} = montant (entier), {numero} = numéro du destinataire.
public static class UssdCodeBuilder
{
    public static string Build(string template, decimal amount, string recipientPhone)
    {
        // Only a leading "+", spaces and hyphens are removed. A 261 prefix is kept.
        var num = recipientPhone.TrimStart('+').Replace(" ", "").Replace("-", "");
        // The cast truncates toward zero: 1500.75 gives "1500".
        var montant = ((long)amount).ToString();
        return template.Replace("{montant}", montant).Replace("{numero}", num);
    }
}
