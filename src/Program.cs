/*
 * Host entry: builds the ABP application from MidaLiaModule and runs its initialization, including
 * the database seeding, before the pipeline is set up. It then serves on App:SelfUrl.
 */
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MideMex.MidaLia;
using Volo.Abp.Localization;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["App:SelfUrl"]!);
var application = await builder.Services.AddApplicationAsync<MidaLiaModule>();
var app = builder.Build();
await application.InitializeAsync(app.Services);

// cultures[0] becomes the default, so the first language registered in the module decides it; an
// empty list would throw here.
var cultures = app.Services.GetRequiredService<IOptions<AbpLocalizationOptions>>().Value.Languages.Select(l => l.CultureName).ToArray();
app.UseRequestLocalization(options => options.SetDefaultCulture(cultures[0]).AddSupportedCultures(cultures).AddSupportedUICultures(cultures));
app.UseRouting();
app.UseAuthentication();
app.UseConfiguredEndpoints();
await app.RunAsync();

public partial class Program;
