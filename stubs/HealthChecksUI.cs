// Stand-in for AspNetCore.HealthChecks.UI and its InMemory storage (not served): reads the endpoints live.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using HealthChecks.UI.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace HealthChecks.UI.Configuration
{
    public class Settings
    {
        public List<(string Name, string Uri)> HealthChecks { get; } = new();

        public Settings AddHealthCheckEndpoint(string name, string uri)
        {
            HealthChecks.Add((name, uri));
            return this;
        }
    }

    public class Options
    {
        public string UIPath { get; set; } = "/healthchecks-ui";

        public string ApiPath { get; set; } = "/healthchecks-api";
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class HealthChecksUIServiceCollectionExtensions
    {
        public static HealthChecksUIBuilder AddHealthChecksUI(this IServiceCollection services, Action<Settings>? setupSettings = null)
        {
            var settings = new Settings();
            setupSettings?.Invoke(settings);
            services.AddSingleton(settings);
            services.AddHttpClient();
            return new HealthChecksUIBuilder(services);
        }

        /// <summary>
        /// Returns the builder unchanged in this stub. The real call registers in-memory storage
        /// for polled results, whereas here nothing is stored and each UI or API request queries
        /// the endpoints anew.
        /// </summary>
        public static HealthChecksUIBuilder AddInMemoryStorage(this HealthChecksUIBuilder builder) => builder;
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class HealthChecksUIEndpointRouteBuilderExtensions
    {
        public static IEndpointConventionBuilder MapHealthChecksUI(this IEndpointRouteBuilder endpoints, Action<Options>? setupOptions = null)
        {
            var options = new Options();
            setupOptions?.Invoke(options);
            endpoints.MapGet(options.ApiPath, async Task<IResult> (HttpContext context) => Results.Json(await ReadAsync(context)));
            // Serves a bare HTML page with the JSON report, unlike the real UI, which serves a
            // single-page app.
            return endpoints.MapGet(options.UIPath, async Task<IResult> (HttpContext context) => Results.Content(
                $"<!DOCTYPE html><html><body><h1>Health Checks</h1><pre>{WebUtility.HtmlEncode((await ReadAsync(context)).ToJsonString())}</pre></body></html>", "text/html"));
        }

        // 逐个读取配置的健康检查地址（相对地址以本请求的主机为准）
        private static async Task<JsonArray> ReadAsync(HttpContext context)
        {
            var client = context.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient();
            var statuses = new JsonArray();
            foreach (var (name, uri) in context.RequestServices.GetRequiredService<Settings>().HealthChecks)
            {
                JsonNode? report = null;
                try
                {
                    var response = await client.GetAsync(new Uri(new Uri($"{context.Request.Scheme}://{context.Request.Host}"), uri));
                    report = JsonNode.Parse(await response.Content.ReadAsStringAsync());
                }
                catch (HttpRequestException)
                {
                }
                statuses.Add(new JsonObject
                {
                    ["name"] = name,
                    ["uri"] = uri,
                    ["status"] = report?["status"]?.GetValue<string>() ?? "Unhealthy",
                    ["entries"] = new JsonArray(report?["entries"]?.AsObject().Select(e => (JsonNode)new JsonObject
                        { ["name"] = e.Key, ["status"] = e.Value!["status"]!.GetValue<string>() }).ToArray() ?? [])
                });
            }
            return statuses;
        }
    }
}
