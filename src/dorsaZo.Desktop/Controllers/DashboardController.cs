/*
 * Builds the dashboard figures from SaleRecords and PairedDevices, and lists the ten newest sales.
 * Both endpoints require an authorised caller. Day boundaries are UTC midnights: "today" starts at
 * today's 00:00 UTC. "Yesterday" is the 24 hours just before that. Device counts and sync alerts
 * use one in-memory list of devices. Sales figures come from separate database queries.
 */
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

[ApiController]
[Route("api/dashboard")]
[Authorize]
public class DashboardController : ControllerBase
{
    private readonly DesktopDbContext _db;

    public DashboardController(DesktopDbContext db)
    {
        _db = db;
    }

    [HttpGet("stats")]
    public async Task<ActionResult<DashboardStatsDto>> GetStats()
    {
        // At 15:30 UTC, today is 00:00 of the same day. The yesterday window then runs from 00:00
        // the day before up to, but not including, 00:00 today.
        var today = DateTime.UtcNow.Date;

        var salesToday = await _db.SaleRecords
            .CountAsync(s => s.CreatedAt >= today);

        var salesTodayAmount = await _db.SaleRecords
            .Where(s => s.CreatedAt >= today)
            .SumAsync(s => (decimal?)s.Amount) ?? 0;

        var yesterday = today.AddDays(-1);
        var salesYesterdayAmount = await _db.SaleRecords
            .Where(s => s.CreatedAt >= yesterday && s.CreatedAt < today)
            .SumAsync(s => (decimal?)s.Amount) ?? 0;

        var bonusToday = await _db.SaleRecords
            .Where(s => s.CreatedAt >= today)
            .SumAsync(s => (decimal?)(s.ActualBonus ?? s.EstimatedBonus)) ?? 0;

        // Appareils actifs = statut "Active"
        var devices = await _db.PairedDevices.ToListAsync();
        // Loading every device once lets the active count, total and sync alerts come from the
        // same snapshot.
        var activeDevices = devices.Count(d => d.Status == "Active");
        var totalDevices = devices.Count;

        // Alerte sync = appareil actif sans synchronisation depuis 24h.
        var syncThreshold = DateTime.UtcNow.AddHours(-24);
        var syncAlerts = devices.Count(d =>
        {
            if (d.Status != "Active") return false;
            // This picks the latest timestamp that is set. Example: LastSyncAt 30h ago and
            // LastSeenAt 2h ago give 2h ago, so no alert. If none is set, PairedAt is null. The
            // comparison with a null is false, so the device is not counted.
            var lastSync = new[] { d.LastSyncAt, d.LastSeenAt, d.PairedAt }
                .Where(x => x.HasValue)
                .Max() ?? d.PairedAt;
            return lastSync < syncThreshold;
        });

        // Any status other than "Success" counts here, whatever the sale's date.
        var pendingTransactions = await _db.SaleRecords
            .CountAsync(s => s.Status != "Success");

        return Ok(new DashboardStatsDto
        {
            SalesToday = salesToday,
            SalesTodayAmount = salesTodayAmount,
            SalesYesterdayAmount = salesYesterdayAmount,
            BonusToday = bonusToday,
            ActiveDevices = activeDevices,
            TotalDevices = totalDevices,
            SyncAlerts = syncAlerts,
            PendingTransactions = pendingTransactions
        });
    }

    [HttpGet("recent-sales")]
    public async Task<ActionResult<List<SaleInfoDto>>> GetRecentSales()
    {
        // Sales are ordered newest first and cut to ten. DeviceName is read through the Device
        // navigation inside the projection.
        var sales = await _db.SaleRecords
            .OrderByDescending(s => s.CreatedAt)
            .Take(10)
            .Select(s => new SaleInfoDto
            {
                Id = s.Id,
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
                SyncedAt = s.SyncedAt
            })
            .ToListAsync();

        return Ok(sales);
    }
}
