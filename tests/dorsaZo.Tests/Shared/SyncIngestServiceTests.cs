/*
 * Checks that SyncIngestService reports a sale the store already holds as a duplicate instead of
 * inserting it again. The fake store answers SaleExistsAsync from its in-memory list and appends
 * to it in InsertSaleAsync. A second push with the same device and local id is therefore caught by
 * the existence check.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Sync;

namespace dorsaZo.Tests.Shared;

public class SyncIngestServiceTests
{
    /// <summary>The sales a store holds, keyed by device and local id as ISyncStore says.</summary>
    private sealed class Store : ISyncStore
    {
        public readonly List<SaleDto> Sales = [];
        public Task<bool> SaleExistsAsync(string deviceMediaDrmId, string localId)
            => Task.FromResult(Sales.Any(s => s.DeviceMediaDrmId == deviceMediaDrmId && s.LocalId == localId));
        public Task InsertSaleAsync(SaleDto sale) { Sales.Add(sale); return Task.CompletedTask; }
        /// <summary>
        /// The other store operations throw, so the test fails if ingesting sales touches SMS, SIM
        /// or config storage.
        /// </summary>
        public Task SaveSmsTransactionsAsync(IReadOnlyList<SmsTransactionDto> txns) => throw new NotSupportedException();
        public Task ReplaceSimsAsync(string deviceId, IReadOnlyList<SimInfoDto> sims) => throw new NotSupportedException();
        public Task SaveConfigAsync(DeviceConfigDto config) => throw new NotSupportedException();
    }

    [Fact]
    public async Task RePushedSale_IsReportedDuplicate_AndNotStoredTwice()
    {
        var store = new Store();
        var sale = new SaleDto { DeviceMediaDrmId = "dev-1", LocalId = "s1" };
        var other = new SaleDto { DeviceMediaDrmId = "dev-2", LocalId = "s1" };

        // The same local id on another device is a distinct sale. The repeat inside one batch is
        // still caught, which requires each insert to be visible to the next existence check.
        var result = await new SyncIngestService().IngestBatchAsync(store, "desk", [sale, other, sale]);

        Assert.Equal([SyncItemOutcome.Inserted, SyncItemOutcome.Inserted, SyncItemOutcome.Duplicate],
            result.Items.Select(i => i.Outcome));
        Assert.Equal(2, store.Sales.Count);
    }
}
