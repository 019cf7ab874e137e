/*
 * ABP module that wires the app. It configures the OpenIddict server with three custom grant flows
 * and registers the SQLite-backed context, Razor Pages, SignalR, health checks, a WeCom client and
 * two languages, and it maps the notification hub. At startup it creates the database and seeds an
 * admin role and user, the MidaLia scope, and a public client allowed those grants. The flow names
 * passed to AllowCustomFlow must match the grant-type permissions given to the client, or token
 * requests for that grant are refused.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using SKIT.FlurlHttpClient.Wechat.Work;
using Volo.Abp;
using Volo.Abp.AspNetCore.SignalR;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.OpenIddict;
using MideMex.MidaLia.Data;
using MideMex.MidaLia.HealthChecks;
using MideMex.MidaLia.InternalMessages;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace MideMex.MidaLia;

[DependsOn(typeof(AbpOpenIddictAspNetCoreModule))]
public class MidaLiaModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        PreConfigure<OpenIddictServerBuilder>(builder =>
        {
            // Ephemeral keys live in memory and change on each start, so tokens issued before a
            // restart no longer validate. Access tokens are signed but not encrypted, and plain
            // HTTP is accepted.
            builder.SetIssuer(new Uri(configuration["App:SelfUrl"]!))
                .AllowCustomFlow("DingTalk").AllowCustomFlow("WeCom").AllowCustomFlow("Device")
                .AddEphemeralEncryptionKey().AddEphemeralSigningKey().DisableAccessTokenEncryption()
                .UseAspNetCore().DisableTransportSecurityRequirement();
        });
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        var configuration = services.GetConfiguration();
        // Registered under the DbContext service type, which the seeding code and stores resolve;
        // the context is transient and its options singleton.
        services.AddDbContext<DbContext, MidaLiaDbContext>(options => options.UseSqlite(configuration.GetConnectionString("Default")).UseOpenIddict(),
            ServiceLifetime.Transient, ServiceLifetime.Singleton);
        services.AddRazorPages();
        services.AddSignalR();
        services.AddMidaLiaHealthChecks();
        services.AddSingleton(new WechatWorkClient(new WechatWorkClientOptions
        {
            CorpId = configuration["WeCom:CorpId"]!,
            PushToken = configuration["WeCom:Token"]!,
            PushEncodingAESKey = configuration["WeCom:EncodingAESKey"]!
        }));
        Configure<AbpLocalizationOptions>(options =>
        {
            // Order matters: Program.cs makes the first language, en, the default culture.
            options.Languages.Add(new LanguageInfo("en", "en", "English"));
            options.Languages.Add(new LanguageInfo("zh-Hans", "zh-Hans", "简体中文"));
        });
        // Queues an endpoint action that UseConfiguredEndpoints runs at startup. The hub route
        // comes from its HubRoute attribute, and a hub without one throws there.
        Configure<AbpEndpointRouterOptions>(options => options.EndpointConfigureActions.Add(endpointContext =>
            endpointContext.Endpoints.MapHub<NotificationHub>(typeof(NotificationHub).GetCustomAttribute<HubRouteAttribute>()!.RoutePattern)));
    }

    // 建库并写入初始数据（可重复执行）
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        var services = scope.ServiceProvider;
        var dbContext = services.GetRequiredService<DbContext>();
        // Creates the schema only when the database does not exist; it does not alter an existing
        // one.
        await dbContext.Database.EnsureCreatedAsync();
        // Compares NormalizedName with ADMIN because the role constructor stores the name
        // uppercased.
        if (!await dbContext.Set<IdentityRole>().AnyAsync(r => r.NormalizedName == "ADMIN"))
        {
            dbContext.Add(new IdentityRole(Guid.NewGuid(), "admin"));
            await dbContext.SaveChangesAsync();
        }

        var userManager = services.GetRequiredService<IdentityUserManager>();
        if (await userManager.FindByNameAsync("admin") is null)
        {
            var admin = new IdentityUser(Guid.NewGuid(), "admin", "admin@midalia.local");
            await userManager.CreateAsync(admin, services.GetRequiredService<IConfiguration>()["App:AdminPassword"]!);
            // Runs after the role seed above, so the admin role is present.
            await userManager.AddToRoleAsync(admin, "admin");
        }

        var scopeManager = services.GetRequiredService<IOpenIddictScopeManager>();
        if (await scopeManager.FindByNameAsync("MidaLia") is null)
        {
            await scopeManager.CreateAsync(new OpenIddictScopeDescriptor { Name = "MidaLia", DisplayName = "MidaLia API", Resources = { "MidaLia" } });
        }

        var applicationManager = services.GetRequiredService<IOpenIddictApplicationManager>();
        if (await applicationManager.FindByClientIdAsync("MidaLia_App") is null)
        {
            await applicationManager.CreateAsync(new OpenIddictApplicationDescriptor
            {
                ClientId = "MidaLia_App",
                DisplayName = "MidaLia App",
                ClientType = ClientTypes.Public,
                Permissions =
                {
                    Permissions.Endpoints.Token, Permissions.GrantTypes.Password, Permissions.GrantTypes.RefreshToken,
                    Permissions.Prefixes.GrantType + "DingTalk", Permissions.Prefixes.GrantType + "WeCom",
                    Permissions.Prefixes.GrantType + "Device", Permissions.Prefixes.Scope + "MidaLia"
                }
            });
        }
    }
}
