// Stand-in for ABP's OpenIddict module (not served): Identity and OpenIddict wiring, the token endpoint and grants.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using Microsoft.AspNetCore;
using OpenIddict.Server.AspNetCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.OpenIddict.ExtensionGrantTypes;
using static OpenIddict.Abstractions.OpenIddictConstants;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Volo.Abp.OpenIddict
{
    /// <summary>
    /// Registers Identity with subject and name claim types, EF Core repositories, and an
    /// OpenIddict server whose connect/token endpoint allows password and refresh-token flows and
    /// passes requests on to TokenController. The controller sets the current tenant from a
    /// __Tenant cookie when it parses as a Guid. It then checks username and password, re-signs the
    /// authenticated principal on refresh, or hands any other grant type to the
    /// ITokenExtensionGrant whose Name matches, forbidding with an unsupported-grant-type error
    /// when none does. OpenIddictApplicationRepository lists client ids and display names through
    /// the application manager.
    /// </summary>
    public class AbpOpenIddictAspNetCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
            services.AddIdentityCore<IdentityUser>(options =>
                {
                    options.ClaimsIdentity.UserIdClaimType = Claims.Subject;
                    options.ClaimsIdentity.UserNameClaimType = Claims.Name;
                })
                .AddUserStore<IdentityUserStore>()
                .AddUserManager<IdentityUserManager>();
            services.AddMvc().AddApplicationPart(typeof(TokenController).Assembly);
            services.AddOpenIddict()
                .AddCore(builder => builder.UseEntityFrameworkCore().UseDbContext<DbContext>())
                .AddServer(builder =>
                {
                    builder.SetTokenEndpointUris("connect/token").AllowPasswordFlow().AllowRefreshTokenFlow()
                        .UseAspNetCore().EnableTokenEndpointPassthrough();
                    services.ExecutePreConfiguredActions(builder);
                });
        }
    }

    [Route("connect/token")]
    public class TokenController : Controller
    {
        [HttpPost, IgnoreAntiforgeryToken]
        public async Task<IActionResult> HandleAsync()
        {
            var request = HttpContext.GetOpenIddictServerRequest()!;
            using var tenant = HttpContext.RequestServices.GetRequiredService<ICurrentTenant>()
                .Change(Guid.TryParse(Request.Cookies["__Tenant"], out var tenantId) ? tenantId : null);
            if (request.IsPasswordGrantType())
            {
                var userManager = HttpContext.RequestServices.GetRequiredService<IdentityUserManager>();
                var user = await userManager.FindByNameAsync(request.Username!);
                if (user is null || !await userManager.CheckPasswordAsync(user, request.Password!))
                {
                    return Error(Errors.InvalidGrant, "Invalid username or password!");
                }
                var principal = await HttpContext.RequestServices.GetRequiredService<IUserClaimsPrincipalFactory<IdentityUser>>().CreateAsync(user);
                principal.SetScopes(request.GetScopes()).SetDestinations(_ => [Destinations.AccessToken]);
                return SignIn(principal, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            if (request.IsRefreshTokenGrantType())
            {
                var result = await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
                return SignIn(result.Principal!, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
            var grant = HttpContext.RequestServices.GetServices<ITokenExtensionGrant>().FirstOrDefault(g => g.Name == request.GrantType);
            if (grant is null)
            {
                return Error(Errors.UnsupportedGrantType, request.GrantType);
            }
            return await grant.HandleAsync(new ExtensionGrantContext(HttpContext, request));
        }

        private ForbidResult Error(string error, string? description)
        {
            return Forbid(new AuthenticationProperties(new Dictionary<string, string?>
            {
                [OpenIddictServerAspNetCoreConstants.Properties.Error] = error,
                [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description
            }), OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }
    }
}

namespace Volo.Abp.OpenIddict.ExtensionGrantTypes
{
    public interface ITokenExtensionGrant
    {
        string Name { get; }

        Task<IActionResult> HandleAsync(ExtensionGrantContext context);
    }

    public class ExtensionGrantContext(HttpContext httpContext, OpenIddictRequest request)
    {
        public HttpContext HttpContext { get; } = httpContext;

        public OpenIddictRequest Request { get; } = request;
    }
}

namespace Volo.Abp.OpenIddict.Applications
{
    public class OpenIddictApplication
    {
        public string? ClientId { get; set; }

        public string? DisplayName { get; set; }
    }

    public interface IOpenIddictApplicationRepository
    {
        Task<List<OpenIddictApplication>> GetListAsync();
    }

    public class OpenIddictApplicationRepository(IOpenIddictApplicationManager applicationManager) : IOpenIddictApplicationRepository, ITransientDependency
    {
        public async Task<List<OpenIddictApplication>> GetListAsync()
        {
            var applications = new List<OpenIddictApplication>();
            await foreach (var application in applicationManager.ListAsync())
            {
                applications.Add(new OpenIddictApplication
                {
                    ClientId = await applicationManager.GetClientIdAsync(application),
                    DisplayName = await applicationManager.GetDisplayNameAsync(application)
                });
            }
            return applications;
        }
    }
}
