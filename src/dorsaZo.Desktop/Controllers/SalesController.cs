/*
 * Serves read-only HTTP queries over sale records held in the desktop database. Every endpoint
 * requires an authenticated caller. A shared filter builder adds optional criteria to an EF Core
 * query. The list endpoint pages that query and projects it into DTOs, and the stats endpoint
 * aggregates it, so both apply the same filter rules. Two endpoints work per device: one returns
 * the local ids that carry a cloud sync timestamp, and the other loads one sale with its payments
 * and SIM slot.
 */
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

/// <summary>Read-only sales query endpoints.</summary>
[ApiController]
[Route("api/sales")]
[Authorize]
public class SalesController : ControllerBase
{
	private readonly DesktopDbContext _db;

	public SalesController(DesktopDbContext db)
	{
		_db = db;
	}

	/// <summary>
	/// Each filter is added only when its argument is non-empty, so null or empty means no
	/// restriction. Filters combine with AND, and the query is only composed here, not executed.
	/// </summary>
	private IQueryable<SaleRecord> ApplyFilters(IQueryable<SaleRecord> query, string? deviceId = null, string? operatorName = null,
		string? status = null, string? searchTerm = null, DateTime? from = null, DateTime? to = null,
		string? activity = null, string? operationType = null)
	{
		// Activity: etopup = eTopup-only, mm = Mobile Money (everything else).
		if (!string.IsNullOrEmpty(activity))
		{
			// Any activity value other than "etopup" or "mm" adds no filter.
			if (activity == "etopup") query = query.Where(s => s.ProductType == "ETOPUP");
			else if (activity == "mm") query = query.Where(s => s.ProductType != "ETOPUP");
		}
		// Mobile Money operation type (CASH_IN / CASH_OUT), excluding eTopup.
		if (!string.IsNullOrEmpty(operationType))
			query = query.Where(s => s.ProductType != "ETOPUP" && s.OperationType == operationType);
		if (!string.IsNullOrEmpty(deviceId)) query = query.Where(s => s.DeviceMediaDrmId == deviceId);
		if (!string.IsNullOrEmpty(operatorName)) query = query.Where(s => s.OperatorName == operatorName);
		if (!string.IsNullOrEmpty(status)) query = query.Where(s => s.Status == status);
		if (!string.IsNullOrWhiteSpace(searchTerm))
		{
			// Example: the term " Ana 12 " becomes "ana 12". Names containing "ana 12" match, and
			// so do phones containing the digits "12".
			var term = searchTerm.Trim().ToLowerInvariant();
			// Only the digits of the term are compared against the phone number. The phone is
			// stripped of spaces, dashes and plus signs first, so "+33 6-12" can be matched by
			// "33612".
			var digits = new string(term.Where(char.IsDigit).ToArray());
			// Without digits, an empty string would match every phone through Contains. This flag
			// stops a purely alphabetic term from selecting all sales.
			var hasDigits = digits.Length > 0;
			query = query.Where(s =>
				s.CustomerName.ToLower().Contains(term) ||
				(hasDigits && s.PhoneNumber.Replace(" ", "").Replace("-", "").Replace("+", "").Contains(digits)));
		}
		// Both date bounds are inclusive.
		if (from.HasValue) query = query.Where(s => s.CreatedAt >= from.Value);
		if (to.HasValue) query = query.Where(s => s.CreatedAt <= to.Value);
		return query;
	}

	/// <summary>Paginated sales query with optional filters, sorted by CreatedAt desc.</summary>
	[HttpGet]
	public async Task<ActionResult<PaginatedResult<SaleInfoDto>>> GetSales(
		[FromQuery] int offset = 0, [FromQuery] int limit = 25,
		[FromQuery] string? deviceId = null, [FromQuery] string? operatorName = null,
		[FromQuery] string? status = null, [FromQuery] string? searchTerm = null,
		[FromQuery] DateTime? from = null, [FromQuery] DateTime? to = null,
		[FromQuery] string? activity = null, [FromQuery] string? operationType = null)
	{
		// Device is included so DeviceName can be projected. Filters are applied before counting
		// and paging.
		var query = ApplyFilters(_db.SaleRecords.Include(s => s.Device).AsQueryable(), deviceId, operatorName, status, searchTerm,
			from, to, activity, operationType);
		// The count is taken before Skip and Take, so TotalCount covers all filtered rows rather
		// than only the current page.
		var totalCount = await query.CountAsync();
		// Ordering newest-first before Skip and Take makes offset and limit page through that
		// order.
		var items = await query
			.OrderByDescending(s => s.CreatedAt)
			.Skip(offset)
			.Take(limit)
			.Select(s => new SaleInfoDto
			{
				Id = s.Id,
				LocalId = s.LocalId,
				DeviceMediaDrmId = s.DeviceMediaDrmId,
				DeviceName = s.Device.DeviceName,
				CreatedAt = s.CreatedAt,
				Amount = s.Amount,
				ServiceName = s.ServiceName,
				OperatorName = s.OperatorName,
				ProductType = s.ProductType,
				OperationType = s.OperationType,
				Fees = s.Fees,
				EstimatedBonus = s.EstimatedBonus,
				ActualBonus = s.ActualBonus,
				PhoneNumber = s.PhoneNumber,
				CustomerName = s.CustomerName,
				CustomerContactState = s.CustomerContactState,
				CustomerContactResolvedAt = s.CustomerContactResolvedAt,
				Status = s.Status,
				Reference = s.Reference,
				SyncedAt = s.SyncedAt,
				TotalPaid = s.TotalPaid,
				PaymentStatus = s.PaymentStatus
			})
			.ToListAsync();
		return Ok(new PaginatedResult<SaleInfoDto> { Items = items, TotalCount = totalCount });
	}

	/// <summary>Aggregated stats (KPIs) for the currently-filtered sales query.</summary>
	[HttpGet("stats")]
	public async Task<ActionResult<SalesStatsDto>> GetSalesStats(
		[FromQuery] string? deviceId = null, [FromQuery] string? operatorName = null,
		[FromQuery] string? status = null, [FromQuery] string? searchTerm = null,
		[FromQuery] DateTime? from = null, [FromQuery] DateTime? to = null,
		[FromQuery] string? activity = null, [FromQuery] string? operationType = null)
	{
		// The filter arguments match GetSales, so these figures describe the same set the list
		// shows. No Include is needed because only scalar columns are aggregated.
		var query = ApplyFilters(_db.SaleRecords.AsQueryable(), deviceId, operatorName, status, searchTerm,
			from, to, activity, operationType);
		// Unpaid means any PaymentStatus other than "PAID". Each awaited aggregate below runs as
		// its own database query.
		var unpaidQuery = query.Where(s => s.PaymentStatus != "PAID");
		// TotalAmount sums the money received, not the sale amounts. The bonus uses ActualBonus
		// when set, otherwise EstimatedBonus. For UnpaidRemaining, a sale with Amount 100, Fees 5
		// and TotalPaid 40 adds 65.
		return Ok(new SalesStatsDto
		{
			TotalCount = await query.CountAsync(),
			TotalAmount = await query.SumAsync(s => s.TotalPaid),
			TotalBonus = await query.SumAsync(s => s.ActualBonus ?? s.EstimatedBonus),
			UnpaidCount = await unpaidQuery.CountAsync(),
			UnpaidRemaining = await unpaidQuery.SumAsync(s => s.Amount + s.Fees - s.TotalPaid)
		});
	}

	/// <summary>LocalIds successfully delivered to the cloud for a given device.</summary>
	[HttpGet("cloud-accepted")]
	public async Task<ActionResult<CloudAcceptedSalesDto>> GetCloudAcceptedSales([FromQuery] string deviceId)
	{
		// A missing or blank deviceId yields 400.
		if (string.IsNullOrWhiteSpace(deviceId)) return BadRequest();
		// A non-null CloudSyncedAt marks a sale as accepted by the cloud.
		var ids = await _db.SaleRecords.Where(s => s.DeviceMediaDrmId == deviceId && s.CloudSyncedAt != null)
			.Select(s => s.LocalId)
			.ToListAsync();
		return Ok(new CloudAcceptedSalesDto { LocalIds = ids });
	}

	/// <summary>Single sale with resolved device name and payment list.</summary>
	[HttpGet("{deviceMediaDrmId}/{localId}")]
	public async Task<ActionResult<SaleDetailDto>> GetSaleDetail(string deviceMediaDrmId, string localId)
	{
		// A sale is identified by the device id together with the local id, so a local id is only
		// unique within one device.
		var sale = await _db.SaleRecords.Include(s => s.Device)
			.FirstOrDefaultAsync(s => s.DeviceMediaDrmId == deviceMediaDrmId && s.LocalId == localId);
		if (sale == null) return NotFound();

		// Payments are matched on the same device and local id pair and returned newest first. The
		// list is empty when there are none.
		var payments = await _db.SalePayments
			.Where(p => p.DeviceMediaDrmId == deviceMediaDrmId && p.SaleLocalId == localId)
			.OrderByDescending(p => p.CreatedAt)
			.ToListAsync();

		// This stays null when the sale has no SIM id or no matching SIM row exists.
		int? simSlotIndex = null;
		if (!string.IsNullOrEmpty(sale.SimLocalId))
		{
			simSlotIndex = await _db.DeviceSims
				.Where(s => s.DeviceMediaDrmId == deviceMediaDrmId && s.LocalId == sale.SimLocalId)
				.Select(s => (int?)s.SlotIndex)
				.FirstOrDefaultAsync();
		}

		return Ok(new SaleDetailDto
		{
			LocalId = sale.LocalId,
			DeviceMediaDrmId = sale.DeviceMediaDrmId,
			DeviceName = sale.Device?.DeviceName ?? "",
			CreatedAt = sale.CreatedAt,
			Amount = sale.Amount,
			ServiceName = sale.ServiceName,
			OperatorName = sale.OperatorName,
			ProductType = sale.ProductType,
			OperationType = sale.OperationType,
			Fees = sale.Fees,
			TotalPaid = sale.TotalPaid,
			PaymentStatus = sale.PaymentStatus,
			PhoneNumber = sale.PhoneNumber,
			CustomerName = sale.CustomerName,
			Status = sale.Status,
			Reference = sale.Reference,
			SimLocalId = sale.SimLocalId,
			SimSlotIndex = simSlotIndex,
			Payments = payments.ConvertAll(p => new PaymentDto
			{
				LocalId = p.PaymentLocalId,
				SaleLocalId = p.SaleLocalId,
				Amount = p.Amount,
				Note = p.Note,
				CreatedAt = p.CreatedAt
			})
		});
	}
}
