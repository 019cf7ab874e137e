/*
 * Plain entity for one in-app notification, stored through the Notifications set of the database
 * context; only Id and Subject are non-nullable.
 */
using System;

namespace MideMex.MidaLia.BusinessDefinitions.Notifications;

/// <summary>
/// 站内通知
/// </summary>
public class Notification
{
    public Guid Id { get; set; }

    public string Subject { get; set; }

    public string? SubTitle { get; set; }

    public string? Details { get; set; }

    public int NotificationType { get; set; }

    public string? Url { get; set; }

    public Guid? SenderId { get; set; }
}
