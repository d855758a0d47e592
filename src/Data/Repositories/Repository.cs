/*
 * Provides generic EF Core data access over one entity set of the shared ApplicationDbContext,
 * plus a concrete repository for users. Every write method stages its change on the set and then,
 * unless saveNow is false, saves the whole context. With saveNow false the change waits for a
 * later save through the same context, which is how several operations are committed together.
 * Because the context is shared, a save from any repository also commits whatever other
 * repositories have staged on it.
 */
using System.Linq.Expressions;
using Common;
using Data;
using Microsoft.EntityFrameworkCore;

namespace Symero.Apart.Data.Repositories;

public class Repository<TEntity> : IRepository<TEntity> where TEntity : class
{
    protected readonly ApplicationDbContext DbContext;
    protected DbSet<TEntity> EntitySet { get; }

    public Repository(ApplicationDbContext dbContext)
    {
        DbContext = dbContext;
        EntitySet = DbContext.Set<TEntity>();
    }

    /// <summary>
    /// Table tracks what it returns, so loaded entities can be edited and saved. Entities read
    /// through TableNoTracking must be attached, for example by Update, before a save sees them.
    /// </summary>
    public IQueryable<TEntity> Table => EntitySet;
    public IQueryable<TEntity> TableNoTracking => EntitySet.AsNoTracking();

    public void Add(TEntity entity, bool saveNow = true)
    {
        EntitySet.Add(entity);
        if (saveNow)
            DbContext.SaveChanges();
    }

    public async Task<TEntity> AddAsync(TEntity entity, CancellationToken cancellationToken = default, bool saveNow = true)
    {
        await EntitySet.AddAsync(entity, cancellationToken);
        if (saveNow)
            await DbContext.SaveChangesAsync(cancellationToken);
        return entity;
    }

    public async Task AddRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default, bool saveNow = true)
    {
        await EntitySet.AddRangeAsync(entities, cancellationToken);
        if (saveNow)
            await DbContext.SaveChangesAsync(cancellationToken);
    }

    public void Update(TEntity entity, bool saveNow = true)
    {
        // Update marks the entity and the graph reachable from it as modified, so every column is
        // written, not only the ones that changed.
        EntitySet.Update(entity);
        if (saveNow)
            DbContext.SaveChanges();
    }

    public async Task UpdateAsync(TEntity entity, CancellationToken cancellationToken = default, bool saveNow = true)
    {
        EntitySet.Update(entity);
        if (saveNow)
            await DbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default, bool saveNow = true)
    {
        EntitySet.UpdateRange(entities);
        if (saveNow)
            await DbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default, bool saveNow = true)
    {
        EntitySet.Remove(entity);
        if (saveNow)
            await DbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default, bool saveNow = true)
    {
        EntitySet.RemoveRange(entities);
        if (saveNow)
            await DbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Runs one set-based DELETE in the database right away, without loading or tracking rows and
    /// without any saveNow choice, and returns the number of rows removed. T and the set the
    /// delegate picks do not have to match TEntity, and entities already tracked are not updated.
    /// </summary>
    public Task<int> DeleteEntitiesAsync<T>(Expression<Func<T, bool>> predicate, Func<ApplicationDbContext, DbSet<T>> onDbContextConnection) where T : class
    {
        return onDbContextConnection(DbContext).Where(predicate).ExecuteDeleteAsync();
    }
}

/// <summary>
/// Adds no members; all of its behaviour comes from Repository&lt;User&gt;.
/// </summary>
public class UserRepository : Repository<Entities.User>, IUserRepository, IScopedDependency
{
    public UserRepository(ApplicationDbContext dbContext) : base(dbContext)
    {
    }
}
