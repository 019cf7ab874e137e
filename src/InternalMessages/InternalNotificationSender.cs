/*
 * Loads a notification by id and broadcasts selected fields of it to every client connected to
 * NotificationHub under the method name "ReceiveNotification".
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using MideMex.MidaLia.BusinessBase.Composites;
using MideMex.MidaLia.BusinessDefinitions.Notifications;

namespace MideMex.MidaLia.InternalMessages;


public class InternalNotificationSender(IHubContext<NotificationHub> hubContext,IRepository<Notification, Guid> repository) : IInternalNotificationSender, ISingletonDependency
{
    public async Task SendAsync(Guid notificationId)
    {
        // GetAsync throws when no entity matches, so nothing is sent for an unknown id.
        var notification = await repository.GetAsync(notificationId);
        // Sends to all connected clients, not only the intended recipients.
        await hubContext.Clients.All.SendAsync("ReceiveNotification",new {
            notification.Subject,
            notification.SubTitle,
            notification.Details,
            notification.NotificationType,
            notification.Url,
            notification.SenderId
        });
    }
}
