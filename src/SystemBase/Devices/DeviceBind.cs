/*
 * Entities binding a display device to a user and to dashboards. Each DashboardBind points to its
 * device via DeviceBindId, and the DbContext auto-includes DashboardBinds when it loads a
 * DeviceBind.
 */
using System;
using System.Collections.Generic;

namespace MideMex.MidaLia.SystemBase.Devices;

/// <summary>
/// 大屏设备绑定
/// </summary>
public class DeviceBind
{
    public Guid Id { get; set; }

    public string DeviceId { get; set; }

    /// <summary>绑定的用户</summary>
    public Guid BindUser { get; set; }

    public ICollection<DashboardBind> DashboardBinds { get; set; } = new List<DashboardBind>();
}

/// <summary>
/// 设备绑定的看板
/// </summary>
public class DashboardBind
{
    public Guid Id { get; set; }

    public Guid DeviceBindId { get; set; }

    public Guid DashboardId { get; set; }

    public string? DashboardName { get; set; }
}

public class DashboardBindDto
{
    public Guid Id { get; set; }

    public Guid DashboardId { get; set; }

    public string? DashboardName { get; set; }
}
