using dorsaZo.Shared.Dtos;

namespace dorsaZo.Shared.Sync;

// Ingestion des push de sync desktop.
public class SyncIngestService
{
    public async Task<SyncPushResult> IngestBatchAsync(ISyncStore store, string desktopId, IReadOnlyList<SaleDto> sales)
    {
        var result = new SyncPushResult { DesktopId = desktopId };
        // Sales are ingested one at a time in input order, and Items keeps that order. An empty
        // list yields no items. If the store throws, the batch stops and sales stored earlier stay
        // stored.
        foreach (var sale in sales)
            result.Items.Add(await IngestSingleCoreAsync(store, sale));
        return result;
    }

    public async Task<SyncPushResult> IngestSingleAsync(ISyncStore store, string desktopId, SaleDto sale)
    {
        var result = new SyncPushResult { DesktopId = desktopId };
        result.Items = new() { await IngestSingleCoreAsync(store, sale) };
        return result;
    }

    /// <summary>
    /// The existence check runs before the insert, so Duplicate means the key was already stored
    /// when this push arrived, and nothing is inserted again.
    /// </summary>
    private async Task<SyncItemResult> IngestSingleCoreAsync(ISyncStore store, SaleDto sale)
    {
        var exists = await store.SaleExistsAsync(sale.DeviceMediaDrmId, sale.LocalId);
        if (!exists) await store.InsertSaleAsync(sale);
        return new SyncItemResult
        {
            LocalId = sale.LocalId,
            Outcome = exists ? SyncItemOutcome.Duplicate : SyncItemOutcome.Inserted,
        };
    }
}
