/*
 * Derives a sale's payment status from the amount due and the sum of its payments. Withdrawals are
 * always treated as fully paid with nothing due.
 */
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Shared.Payments;

public static class PaymentStatusCalculator
{
    /// <summary>
    /// An empty payment list sums to 0.
    /// </summary>
    public static decimal SumPaid(IEnumerable<PaymentDto> payments) => payments.Sum(p => p.Amount);

    // Un retrait (Withdrawal) n'attend aucun paiement : toujours PAID.
    public static string DeriveStatus(string operationType, decimal totalPaid, decimal totalDue)
    {
        if (string.Equals(operationType, "Withdrawal", StringComparison.OrdinalIgnoreCase)) return "PAID";
        // With fees included, Amount 10000 and Fees 200 give a total due of 10200. Paying 10200 or
        // more gives "PAID", paying 5000 gives "PARTIAL", and paying 0 gives "UNPAID".
        if (totalPaid >= totalDue) return "PAID";
        if (totalPaid > 0) return "PARTIAL";
        return "UNPAID";
    }

    public static decimal TotalDue(decimal amount, decimal fees, string? operationType = null)
    {
        if (string.Equals(operationType, "Withdrawal", StringComparison.OrdinalIgnoreCase)) return 0m;
        return amount + fees;
    }
}
