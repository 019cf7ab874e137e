/*
 * Registers a database health check and maps it at /health-status. It also sets up the
 * HealthChecks UI with in-memory storage, polling a configurable URL and serving the pages at
 * /health-ui and /health-api. The private helpers do not map anything at once: they add actions to
 * AbpEndpointRouterOptions that run when ABP builds its endpoints, so the extension method needs
 * only the service collection.
 */
using System;
using HealthChecks.UI.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace MideMex.MidaLia.HealthChecks;

public static class HealthChecksBuilderExtensions
{
    public static void AddMidaLiaHealthChecks(this IServiceCollection services)
    {
        services.AddHealthChecks()
            .AddCheck<MidaLiaDatabaseCheck>("MidaLia DbContext Check", tags: new[] { "database" });

        ConfigureHealthCheckEndpoint(services, "/health-status");

        // App:HealthCheckUrl changes only the URL the UI polls; the endpoint itself stays at
        // /health-status, and that path is also the fallback.
        var healthCheckUrl = services.GetConfiguration()["App:HealthCheckUrl"];
        if (string.IsNullOrEmpty(healthCheckUrl))
        {
            healthCheckUrl = "/health-status";
        }

        services
            .AddHealthChecksUI(settings => { settings.AddHealthCheckEndpoint("MidaLia Health Status", healthCheckUrl); })
            .AddInMemoryStorage();
        
        MapHealthChecksUiEndpoints(services, options =>
        {
            options.UIPath = "/health-ui";
            options.ApiPath = "/health-api";
        });
    }

    /// <summary>
    /// EnsureStartsWith turns "health-status" into "/health-status". The always-true predicate runs
    /// every registered check, and the UI response writer emits the JSON the UI reads.
    /// </summary>
    private static IServiceCollection ConfigureHealthCheckEndpoint(this IServiceCollection services, string path)
    {
        services.Configure<AbpEndpointRouterOptions>(options =>
        {
            options.EndpointConfigureActions.Add(endpointContext =>
            {
                endpointContext.Endpoints.MapHealthChecks(
                    path.EnsureStartsWith('/'),
                    new HealthCheckOptions
                    {
                        Predicate = _ => true,
                        ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse,
                        AllowCachingResponses = false,
                    });
            });
        });

        return services;
    }

    /// <summary>
    /// setupOption is passed straight to MapHealthChecksUI when the endpoints are built.
    /// </summary>
    private static IServiceCollection MapHealthChecksUiEndpoints(this IServiceCollection services,
        Action<global::HealthChecks.UI.Configuration.Options>? setupOption = default)
    {
        services.Configure<AbpEndpointRouterOptions>(routerOptions =>
        {
            routerOptions.EndpointConfigureActions.Add(endpointContext => { endpointContext.Endpoints.MapHealthChecksUI(setupOption); });
        });

        return services;
    }
}
