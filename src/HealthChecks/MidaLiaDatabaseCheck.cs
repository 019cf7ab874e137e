/*
 * Reports database health by querying the identity role repository: a completed query gives
 * Healthy, and any exception gives Unhealthy with the exception attached.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;

namespace MideMex.MidaLia.HealthChecks;

public class MidaLiaDatabaseCheck : IHealthCheck, ITransientDependency
{
    protected readonly IIdentityRoleRepository IdentityRoleRepository;

    public MidaLiaDatabaseCheck(IIdentityRoleRepository identityRoleRepository)
    {
        IdentityRoleRepository = identityRoleRepository;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Fetches at most one role sorted by Id, without details. The result is discarded
            // because only whether the query completes matters.
            await IdentityRoleRepository.GetListAsync("Id", 1, 0, default, false, cancellationToken);
            return HealthCheckResult.Healthy("Could connect to database and get record.");
        }
        catch (System.Exception ex)
        {
            return HealthCheckResult.Unhealthy("Error when trying to get database record. ", ex);
        }
    }
}
