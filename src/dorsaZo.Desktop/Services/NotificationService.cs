/*
 * Stores a notification for an account, announces it to that account's SignalR group, and for a
 * few event types also pushes it to the cloud. The database save comes first, so the notification
 * has a stored Id before it is sent or queued. A cloud push that returns false or throws becomes a
 * pending-retry row pointing at that Id.
 */
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Creates a notification for the local account and pushes it to connected Web UI
/// over SignalR. Selected event types are also pushed to the cloud; a failed push
/// is queued for a later retry.
/// </summary>
public class NotificationService
{
    /// <summary>
    /// Only these exact type strings, matched case-sensitively, are pushed to the cloud.
    /// </summary>
    private static readonly string[] CloudPropagatedTypes = { "sync_complete", "device_revoked", "device_paired" };

    private readonly DesktopDbContext _db;
    private readonly IHubContext<SyncHub, ISyncHubClient> _hub;
    private readonly CloudApiClient _cloud;

    public NotificationService(DesktopDbContext db, IHubContext<SyncHub, ISyncHubClient> hub, CloudApiClient cloud)
    {
        _db = db;
        _hub = hub;
        _cloud = cloud;
    }

    public async Task<NotificationDto> CreateAsync(
        string accountPhone, string type, string title, string message, string actionRoute, bool replaceExistingOfType = false)
    {
        // With replaceExistingOfType, earlier notifications of the same type for this account are
        // deleted at once in the database, so the new one replaces them.
        if (replaceExistingOfType)
            await _db.Notifications
                .Where(n => n.AccountPhone == accountPhone && n.Type == type)
                .ExecuteDeleteAsync();

        var notif = new WebNotification
        {
            Id = Guid.NewGuid(),
            AccountPhone = accountPhone,
            Type = type,
            Title = title,
            Message = message,
            ActionRoute = actionRoute,
            IsRead = false,
            CreatedAt = DateTime.UtcNow
        };

        _db.Notifications.Add(notif);
        await _db.SaveChangesAsync();

        var dto = new NotificationDto
        {
            Id = notif.Id, Type = notif.Type, Title = notif.Title,
            Message = notif.Message, ActionRoute = notif.ActionRoute,
            IsRead = notif.IsRead, CreatedAt = notif.CreatedAt
        };

        // Only clients in the group named local_ followed by the account phone receive it.
        await _hub.Clients.Group($"local_{accountPhone}")
            .NotificationReceived(dto);

        // The cloud push is skipped while LicenseCache.IsReplaced is true. An exception counts as
        // a false result, and the queued entry starts at retry 0, due immediately.
        if (CloudPropagatedTypes.Contains(type) && !LicenseCache.IsReplaced)
        {
            bool pushed = false;
            try { pushed = await _cloud.PushNotificationAsync(dto); } catch { }
            if (!pushed)
            {
                _db.PendingCloudNotifications.Add(new PendingCloudNotification
                {
                    Id = Guid.NewGuid(),
                    NotificationId = notif.Id,
                    RetryCount = 0,
                    NextRetryAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                });
                await _db.SaveChangesAsync();
            }
        }

        return dto;
    }
}
