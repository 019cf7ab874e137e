/*
 * Contract for sending an in-app notification identified only by its Guid.
 */
using System;
using System.Threading.Tasks;

namespace MideMex.MidaLia.BusinessBase.Composites;

public interface IInternalNotificationSender
{
    Task SendAsync(Guid notificationId);
}
