/*
 * Entity Framework context holding ASP.NET Core Identity users and roles plus the device,
 * dashboard and notification tables. Users and roles get a tenant query filter that reads the data
 * filter and the current tenant on every query, so disabling the IMultiTenant filter or changing
 * tenant takes effect without a new context.
 */
using System;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using MideMex.MidaLia.BusinessDefinitions.Notifications;
using MideMex.MidaLia.SystemBase.Devices;

namespace MideMex.MidaLia.Data;

public class MidaLiaDbContext(DbContextOptions<MidaLiaDbContext> options, IDataFilter dataFilter, ICurrentTenant currentTenant)
    : IdentityDbContext<IdentityUser, IdentityRole, Guid>(options)
{
    public DbSet<DeviceBind> DeviceBinds { get; set; }

    public DbSet<DashboardBind> DashboardBinds { get; set; }

    public DbSet<Notification> Notifications { get; set; }

    protected bool IsMultiTenantFilterEnabled => dataFilter.IsEnabled<IMultiTenant>();

    protected Guid? CurrentTenantId => currentTenant.Id;

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.UseOpenIddict();
        builder.Entity<IdentityUser>(b =>
        {
            b.HasMany(u => u.Roles).WithOne().HasForeignKey(r => r.UserId);
            b.Navigation(u => u.Roles).AutoInclude();
            // With the filter on and no current tenant, only users whose TenantId is null match;
            // with it off, every tenant's users match.
            b.HasQueryFilter(u => !IsMultiTenantFilterEnabled || u.TenantId == CurrentTenantId);
        });
        // Replaces Identity's unique index on NormalizedName, so several roles may share a name.
        builder.Entity<IdentityRole>().HasQueryFilter(r => !IsMultiTenantFilterEnabled || r.TenantId == CurrentTenantId)
            .HasIndex(r => r.NormalizedName).IsUnique(false);
        builder.Entity<DeviceBind>().Navigation(d => d.DashboardBinds).AutoInclude();
    }
}
