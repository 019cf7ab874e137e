// Stand-in for ABP's ASP.NET Core MVC, Razor Pages, SignalR and endpoint packages (not served): called members only.
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.AspNetCore.Mvc
{
    public abstract class AbpController : Microsoft.AspNetCore.Mvc.Controller
    {
        protected ICurrentTenant CurrentTenant => HttpContext.RequestServices.GetRequiredService<ICurrentTenant>();

        protected IObjectMapper ObjectMapper => HttpContext.RequestServices.GetRequiredService<IObjectMapper>();
    }
}

namespace Volo.Abp.AspNetCore.Mvc.UI.RazorPages
{
    public abstract class AbpPageModel : Microsoft.AspNetCore.Mvc.RazorPages.PageModel;
}

namespace Volo.Abp.AspNetCore.SignalR
{
    public abstract class AbpHub : Microsoft.AspNetCore.SignalR.Hub;

    [AttributeUsage(AttributeTargets.Class)]
    public class HubRouteAttribute(string routePattern) : Attribute
    {
        public string RoutePattern { get; } = routePattern;
    }
}

namespace Microsoft.AspNetCore.Routing
{
    public class AbpEndpointRouterOptions
    {
        public List<Action<EndpointRouteBuilderContext>> EndpointConfigureActions { get; } = new();
    }

    public class EndpointRouteBuilderContext(IEndpointRouteBuilder endpoints)
    {
        public IEndpointRouteBuilder Endpoints { get; } = endpoints;
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpApplicationBuilderExtensions
    {
        /// <summary>
        /// Unlike ABP's version, this takes no optional extra endpoint-configuration delegate.
        /// </summary>
        public static IApplicationBuilder UseConfiguredEndpoints(this IApplicationBuilder app)
        {
            return app.UseEndpoints(endpoints =>
            {
                var context = new EndpointRouteBuilderContext(endpoints);
                foreach (var action in app.ApplicationServices.GetRequiredService<IOptions<AbpEndpointRouterOptions>>().Value.EndpointConfigureActions)
                {
                    action(context);
                }
                // This stub maps controllers and Razor Pages itself; in ABP, its MVC module
                // registers that mapping as one of the configured actions.
                endpoints.MapControllers();
                endpoints.MapRazorPages();
            });
        }
    }
}
