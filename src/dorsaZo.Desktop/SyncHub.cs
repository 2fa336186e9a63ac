/*
 * SignalR hub that routes force-sync requests to the connections of one device and reports device
 * presence to a registry. On connect, each client joins a group named by its deviceId query value
 * and is registered as present. If its token has a phone claim, it also joins a "local_" phone
 * group. On disconnect, only the presence registry is updated.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace dorsaZo.Desktop;

public class SyncHub : Hub<ISyncHubClient>, ISyncHubServer
{
    private readonly DevicePresenceRegistry _presence;

    public SyncHub(DevicePresenceRegistry presence)
    {
        _presence = presence;
    }

    public async Task RequestForceSync(string deviceMediaDrmId)
    {
        // The message goes to every connection in the group named by this id. If no connection has
        // joined with that id, nobody receives it.
        await Clients.Group(deviceMediaDrmId).ForceSyncRequested(deviceMediaDrmId);
    }

    // Every client joins its deviceId group as soon as it connects.
    public override async Task OnConnectedAsync()
    {
        // A missing deviceId query value gives an empty string, so that connection joins no device
        // group and is not tracked.
        var deviceId = Context.GetHttpContext()?.Request.Query["deviceId"].ToString();
        if (!string.IsNullOrEmpty(deviceId))
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, deviceId);
            _presence.OnConnected(Context.ConnectionId, deviceId);
        }
        // A client whose token carries a MobilePhone claim also joins the group named after that phone number.
        var vendorPhone = Context.User?.FindFirstValue(System.Security.Claims.ClaimTypes.MobilePhone);
        if (!string.IsNullOrEmpty(vendorPhone))
            await Groups.AddToGroupAsync(Context.ConnectionId, $"local_{vendorPhone}");
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // SignalR drops group membership by itself on disconnect, so only the presence registry
        // needs updating here.
        var deviceId = Context.GetHttpContext()?.Request.Query["deviceId"].ToString();
        if (!string.IsNullOrEmpty(deviceId))
        {
            _presence.OnDisconnected(Context.ConnectionId, deviceId);
        }
        await base.OnDisconnectedAsync(exception);
    }
}
