// Stand-in for ABP's Identity module (not served): called members only, on ASP.NET Core Identity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Identity;

public class IdentityUser : IdentityUser<Guid>, IMultiTenant
{
    protected IdentityUser()
    {
    }

    /// <summary>
    /// Sets only Id, UserName and Email, leaving the normalized names and the security stamp unset,
    /// whereas ABP's constructor also fills the normalized user name and email.
    /// UserManager.CreateAsync normalizes them before saving.
    /// </summary>
    public IdentityUser(Guid id, string userName, string email)
    {
        Id = id;
        UserName = userName;
        Email = email;
    }

    public Guid? TenantId { get; set; }

    public bool IsActive { get; protected set; } = true;

    public ICollection<IdentityUserRole<Guid>> Roles { get; protected set; } = new List<IdentityUserRole<Guid>>();

    public void SetPhoneNumber(string? phoneNumber, bool confirmed)
    {
        PhoneNumber = phoneNumber;
        PhoneNumberConfirmed = confirmed;
    }

    public void SetIsActive(bool isActive) => IsActive = isActive;

    public bool IsInRole(Guid roleId) => Roles.Any(r => r.RoleId == roleId);
}

public class IdentityRole : IdentityRole<Guid>, IMultiTenant
{
    protected IdentityRole()
    {
    }

    public IdentityRole(Guid id, string name)
    {
        Id = id;
        Name = name;
        NormalizedName = name.ToUpperInvariant();
    }

    public Guid? TenantId { get; set; }
}

public class IdentityUserDto
{
    public Guid Id { get; set; }

    public Guid? TenantId { get; set; }

    public string UserName { get; set; }

    public string? Email { get; set; }

    public string? PhoneNumber { get; set; }

    public bool IsActive { get; set; }
}

public class IdentityUserManager(IUserStore<IdentityUser> store, IOptions<IdentityOptions> optionsAccessor,
    IPasswordHasher<IdentityUser> passwordHasher, IEnumerable<IUserValidator<IdentityUser>> userValidators,
    IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators, ILookupNormalizer keyNormalizer,
    IdentityErrorDescriber errors, IServiceProvider services, ILogger<IdentityUserManager> logger)
    : UserManager<IdentityUser>(store, optionsAccessor, passwordHasher, userValidators, passwordValidators,
        keyNormalizer, errors, services, logger);

public class IdentityUserStore(DbContext context, IdentityErrorDescriber? describer = null)
    : UserStore<IdentityUser, IdentityRole, DbContext, Guid>(context, describer);

public interface IIdentityUserRepository
{
    Task<IdentityUser> GetAsync(Guid id, bool includeDetails = true, CancellationToken cancellationToken = default);
}

public interface IIdentityRoleRepository
{
    Task<IdentityRole?> FindByNormalizedNameAsync(string normalizedRoleName, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<List<IdentityRole>> GetListAsync(string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        string? filter = null, bool includeDetails = true, CancellationToken cancellationToken = default);
}

public class EfCoreIdentityUserRepository(DbContext dbContext) : IIdentityUserRepository, ITransientDependency
{
    public async Task<IdentityUser> GetAsync(Guid id, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        // Throws InvalidOperationException and ignores includeDetails, whereas ABP's repository
        // throws EntityNotFoundException.
        return await dbContext.Set<IdentityUser>().FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
               ?? throw new InvalidOperationException($"There is no such an entity: IdentityUser {id}");
    }
}

public class EfCoreIdentityRoleRepository(DbContext dbContext) : IIdentityRoleRepository, ITransientDependency
{
    public Task<IdentityRole?> FindByNormalizedNameAsync(string normalizedRoleName, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return dbContext.Set<IdentityRole>().FirstOrDefaultAsync(r => r.NormalizedName == normalizedRoleName, cancellationToken);
    }

    public Task<List<IdentityRole>> GetListAsync(string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        string? filter = null, bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return dbContext.Set<IdentityRole>()
            .WhereIf(!string.IsNullOrWhiteSpace(filter), r => r.Name!.Contains(filter!))
            .OrderBy(sorting ?? nameof(IdentityRole.Name))
            .PageBy(skipCount, maxResultCount)
            .ToListAsync(cancellationToken);
    }
}
