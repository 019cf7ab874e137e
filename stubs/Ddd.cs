// Stand-in for ABP's multi-tenancy, data filter, object mapping and repository packages (not served): called members only.
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }

        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<Guid?> Current = new();

        public Guid? Id => Current.Value;

        public IDisposable Change(Guid? id)
        {
            var parent = Current.Value;
            Current.Value = id;
            return new DisposeAction(() => Current.Value = parent);
        }
    }
}

namespace Volo.Abp.Data
{
    public interface IDataFilter
    {
        IDisposable Disable<TFilter>() where TFilter : class;

        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private static readonly AsyncLocal<ImmutableHashSet<Type>> Disabled = new();

        public IDisposable Disable<TFilter>() where TFilter : class
        {
            var parent = Disabled.Value;
            Disabled.Value = (parent ?? ImmutableHashSet<Type>.Empty).Add(typeof(TFilter));
            return new DisposeAction(() => Disabled.Value = parent);
        }

        public bool IsEnabled<TFilter>() where TFilter : class => Disabled.Value?.Contains(typeof(TFilter)) != true;
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }

    public class MapsterObjectMapper : IObjectMapper, ISingletonDependency
    {
        public TDestination Map<TSource, TDestination>(TSource source) => source.Adapt<TSource, TDestination>();
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class
    {
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    }

    public class EfCoreRepository<TEntity, TKey>(DbContext dbContext) : IRepository<TEntity, TKey> where TEntity : class
    {
        public async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            // Throws InvalidOperationException for a missing id and ignores includeDetails, unlike
            // ABP, whose GetAsync throws EntityNotFoundException.
            return await dbContext.Set<TEntity>().FindAsync([id], cancellationToken)
                   ?? throw new InvalidOperationException($"There is no such an entity: {typeof(TEntity).Name} {id}");
        }

        public Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            return dbContext.Set<TEntity>().FirstOrDefaultAsync(predicate, cancellationToken);
        }
    }
}
