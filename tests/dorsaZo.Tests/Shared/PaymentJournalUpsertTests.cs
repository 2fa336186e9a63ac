/*
 * Exercises PaymentJournalUpsert.Apply, which merges a sale's incoming payment lines into the
 * stored ones and writes totals onto a SaleRecord. Stored lines are matched by payment id,
 * case-sensitively, and updated in place. Incoming lines with no match are built through the
 * factory and handed to the add callback. Stored lines missing from the batch are left as they
 * were. TotalPaid sums the incoming lines only, and the status compares it to amount plus fees,
 * with nothing due for a withdrawal.
 */
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Payments;

namespace dorsaZo.Tests.Shared;

public class PaymentJournalUpsertTests
{
    /// <summary>
    /// Stored lines are stamped with Old, so a refreshed SyncedAt can be told apart from an
    /// untouched one.
    /// </summary>
    private static readonly DateTime Old = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static SaleDto Sale(string operationType, decimal amount, decimal fees, params PaymentDto[] payments) => new()
    {
        LocalId = "sale-1", DeviceMediaDrmId = "dev-1", OperationType = operationType,
        Amount = amount, Fees = fees, Payments = payments.ToList(),
    };

    private static PaymentDto Pay(string id, decimal amount) =>
        new() { LocalId = id, Amount = amount, Note = "n-" + id, CreatedAt = new DateTime(2024, 2, 1) };

    private static DesktopSalePayment Stored(string id, decimal amount) => new()
    {
        DeviceMediaDrmId = "dev-1", SaleLocalId = "sale-1", PaymentLocalId = id,
        Amount = amount, CreatedAt = Old, SyncedAt = Old,
    };

    /// <summary>
    /// Returns only the lines Apply hands to its add callback. Updates to stored lines are checked
    /// on the stored objects themselves.
    /// </summary>
    private static List<DesktopSalePayment> Apply(List<DesktopSalePayment> stored, SaleDto dto, SaleRecord record)
    {
        var added = new List<DesktopSalePayment>();
        PaymentJournalUpsert.Apply(stored, dto, () => new DesktopSalePayment(), added.Add, record);
        return added;
    }

    [Fact]
    public void Apply_UpdatesMatchedLine_AddsNewOne_KeepsAbsentOne_AndTotalsIncomingOnly()
    {
        var absent = Stored("p0", 999m);
        var matched = Stored("p1", 10m);
        var record = new SaleRecord();

        var added = Apply([absent, matched], Sale("Deposit", 100m, 10m, Pay("p1", 60m), Pay("p2", 50m)), record);

        Assert.Equal((60m, "n-p1", new DateTime(2024, 2, 1)), (matched.Amount, matched.Note, matched.CreatedAt));
        Assert.True(matched.SyncedAt > Old);
        var fresh = Assert.Single(added);
        Assert.Equal(("dev-1", "sale-1", "p2", 50m), (fresh.DeviceMediaDrmId, fresh.SaleLocalId, fresh.PaymentLocalId, fresh.Amount));
        Assert.Equal((999m, Old), (absent.Amount, absent.SyncedAt));
        // 110 is the 60 plus 50 of the incoming lines; the absent line's 999 is not counted. 110
        // also covers the amount of 100 plus fees of 10, hence PAID.
        Assert.Equal((110m, "PAID"), (record.TotalPaid, record.PaymentStatus));
    }

    [Fact]
    public void Apply_MatchesPaymentIdCaseSensitively()
    {
        var added = Apply([Stored("P1", 10m)], Sale("Deposit", 100m, 0m, Pay("p1", 10m)), new SaleRecord());

        // Stored P1 does not match incoming p1, so p1 is added as a new line rather than updating
        // the stored one.
        Assert.Equal("p1", Assert.Single(added).PaymentLocalId);
    }

    [Fact]
    public void Apply_ThrowsOnRepeatedStoredPaymentId()
    {
        // Two stored lines with the same id make Apply throw, even when the sale carries no
        // payment at all.
        Assert.Throws<ArgumentException>(() =>
            Apply([Stored("p1", 1m), Stored("p1", 2m)], Sale("Deposit", 1m, 0m), new SaleRecord()));
    }

    [Theory]
    [InlineData("Deposit", 100, 10, 100, "PARTIAL")] // fees are part of what is due
    [InlineData("Deposit", 100, 10, 0, "UNPAID")]    // no payment line at all
    [InlineData("Deposit", 100, 10, 120, "PAID")]
    [InlineData("WITHDRAWAL", 100, 10, 0, "PAID")]   // a withdrawal awaits no payment, any case
    public void Apply_DerivesStatusFromPaidAgainstAmountPlusFees(string op, int amount, int fees, int paid, string expected)
    {
        // A paid value of 0 sends no payment line, so TotalPaid is 0. With an amount of 100 and
        // fees of 10, 110 is due, so paying 100 gives PARTIAL and paying 120 gives PAID.
        var payments = paid == 0 ? [] : new[] { Pay("p1", paid) };
        var record = new SaleRecord();

        Apply([], Sale(op, amount, fees, payments), record);

        Assert.Equal(((decimal)paid, expected), (record.TotalPaid, record.PaymentStatus));
    }

    [Theory]
    [InlineData("withdrawal", 0)]
    [InlineData(null, 110)]
    public void TotalDue_IsZeroForWithdrawalElseAmountPlusFees(string? op, int expected)
    {
        Assert.Equal(expected, PaymentStatusCalculator.TotalDue(100m, 10m, op));
    }
}
