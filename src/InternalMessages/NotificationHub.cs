/*
 * SignalR hub served at /Notification; SendPersistentMessage rebroadcasts a string to every
 * connected client as "ReceiveMessage".
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Volo.Abp.AspNetCore.SignalR;

namespace MideMex.MidaLia.InternalMessages;

[HubRoute("/Notification")]
public class NotificationHub : AbpHub
{
    public async Task SendPersistentMessage(string message)
    {
        await Clients.All.SendAsync("ReceiveMessage", message);
    }
}
