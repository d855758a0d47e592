using System.Linq.Expressions;
using Data;
using Microsoft.EntityFrameworkCore;

namespace Symero.Apart.Data.Repositories;

/// <summary>
/// Data access for one entity type. saveNow false leaves the change to the next save of the
/// same request's context. Soft deletes are done by the callers; DeleteAsync removes the row.
/// </summary>
public interface IRepository<TEntity> where TEntity : class
{
    IQueryable<TEntity> Table { get; }
    IQueryable<TEntity> TableNoTracking { get; }

    void Add(TEntity entity, bool saveNow = true);
    Task<TEntity> AddAsync(TEntity entity, CancellationToken cancellationToken = default, bool saveNow = true);
    Task AddRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default, bool saveNow = true);
    void Update(TEntity entity, bool saveNow = true);
    Task UpdateAsync(TEntity entity, CancellationToken cancellationToken = default, bool saveNow = true);
    Task UpdateRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default, bool saveNow = true);
    Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default, bool saveNow = true);
    Task DeleteRangeAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default, bool saveNow = true);

    /// <summary>
    /// Deletes the rows of the set that match the predicate in one statement and returns their count.
    /// </summary>
    Task<int> DeleteEntitiesAsync<T>(Expression<Func<T, bool>> predicate, Func<ApplicationDbContext, DbSet<T>> onDbContextConnection) where T : class;
}

public interface IUserRepository : IRepository<Entities.User>
{
}
