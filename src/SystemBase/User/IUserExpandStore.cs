/*
 * Lookup contract for users by raw user name or by id string, each with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Identity;

namespace MideMex.MidaLia.SystemBase.User;

public interface IUserExpandStore
{
    Task<IdentityUser?> FindByNameAsync(string userName, CancellationToken cancellationToken);

    Task<IdentityUser?> FindByIdAsync(string userId, CancellationToken cancellationToken);
}
