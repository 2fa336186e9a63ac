/*
 * Abstracts storage for synced data: a sale can be looked up by device and local ID, and a
 * device's SIM list is replaced whole.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Shared.Sync;

public interface ISyncStore
{
    Task<bool> SaleExistsAsync(string deviceMediaDrmId, string localId);
    Task InsertSaleAsync(SaleDto sale);
    Task SaveSmsTransactionsAsync(IReadOnlyList<SmsTransactionDto> txns);
    Task ReplaceSimsAsync(string deviceId, IReadOnlyList<SimInfoDto> sims);
    Task SaveConfigAsync(DeviceConfigDto config);
}
