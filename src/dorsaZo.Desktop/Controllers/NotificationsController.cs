/*
 * Serves the signed-in account's notification history from the local database and marks entries as
 * read, singly or all at once. Each action first reads the mobile-phone claim, answers 401 when it
 * is absent, and scopes every query to that phone.
 */
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace dorsaZo.Desktop.Controllers;

/// <summary>
/// Point d'historique des notifications web persistées dans SQLite locale.
/// Filtre toujours par le téléphone extrait du token JWT — une station ne
/// voit que ses propres notifications.
/// </summary>
[ApiController]
[Route("api/notifications")]
[Authorize]
public class NotificationsController : ControllerBase
{
    private readonly DesktopDbContext _db;

    public NotificationsController(DesktopDbContext db)
    {
        _db = db;
    }

    [HttpGet]
    public async Task<ActionResult<List<NotificationDto>>> GetNotifications()
    {
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone is null) return Unauthorized();

        // Only the 50 newest rows come back, newest first; older ones stay stored but unlisted.
        var notifications = await _db.Notifications
            .Where(n => n.AccountPhone == phone)
            .OrderByDescending(n => n.CreatedAt)
            .Take(50)
            .Select(n => new NotificationDto
            {
                Id = n.Id,
                Type = n.Type,
                Title = n.Title,
                Message = n.Message,
                ActionRoute = n.ActionRoute,
                IsRead = n.IsRead,
                CreatedAt = n.CreatedAt
            })
            .ToListAsync();

        return notifications;
    }

    [HttpPost("{id}/read")]
    public async Task<IActionResult> MarkRead(Guid id)
    {
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone is null) return Unauthorized();

        var n = await _db.Notifications.FindAsync(id);
        // A missing id and another phone's notification both give 404; past this check the entity
        // is non-null.
        if (n?.AccountPhone != phone) return NotFound();

        n.IsRead = true;
        await _db.SaveChangesAsync();
        return Ok();
    }

    [HttpPost("read-all")]
    public async Task<IActionResult> MarkAllRead()
    {
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone is null) return Unauthorized();

        // Updates the rows directly in the database without loading them, so no SaveChangesAsync
        // is needed; it still answers 200 when nothing was unread.
        await _db.Notifications
            .Where(n => n.AccountPhone == phone && !n.IsRead)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true));
        return Ok();
    }
}
