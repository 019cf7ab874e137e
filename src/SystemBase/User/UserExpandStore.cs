/*
 * Identity user store that also satisfies IUserExpandStore; FindByIdAsync comes from the inherited
 * store.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;

namespace MideMex.MidaLia.SystemBase.User;

public class UserExpandStore(DbContext context) : IdentityUserStore(context), IUserExpandStore, ITransientDependency
{
    // 按输入的用户名查找（基类按规范化的用户名查找）
    Task<IdentityUser?> IUserExpandStore.FindByNameAsync(string userName, CancellationToken cancellationToken)
    {
        // Uppercases the input, e.g. admin becomes ADMIN, to match the stored normalized name.
        return FindByNameAsync(userName.ToUpperInvariant(), cancellationToken);
    }
}
