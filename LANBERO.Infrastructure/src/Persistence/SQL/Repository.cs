/*
 * Wraps one EF Core DbSet taken from the shared context. Queries run straight against it, either
 * from a predicate or from a specification that ApplySpecification turns into a query. Add, Remove
 * and Update only stage changes in the context's change tracker, and nothing here calls
 * SaveChanges.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using LANBERO.Application.Interfaces.SQL;

namespace LANBERO.Infrastructure.Persistence.SQL;

/// <summary>
/// Reads and stages changes on one set of the context; the unit of work saves them.
/// </summary>
public class Repository<T>(DbContextBase context) : IRepository<T> where T : class
{
    /// <summary>
    /// Taken once when the repository is built; every method works on this set.
    /// </summary>
    private readonly DbSet<T> _dbSet = context.Set<T>();

    public DbSet<T> GetDbSet() => _dbSet;

    /// <summary>
    /// FindAsync looks in the change tracker before querying the database, so an entity that was
    /// added but not yet saved can still be found by its id.
    /// </summary>
    public async Task<T?> FindById<K>(K id) => await _dbSet.FindAsync(id);

    /// <summary>
    /// Throws unless exactly one row has the id.
    /// </summary>
    public async Task<T> SingleAsync(Guid id) => await _dbSet.SingleAsync(e => EF.Property<Guid>(e, "Id") == id);

    /// <summary>
    /// SingleOrDefaultAsync gives null when nothing matches and throws when two or more rows do.
    /// </summary>
    public async Task<T?> SingleAsync(Expression<Func<T, bool>> predicate) => await _dbSet.SingleOrDefaultAsync(predicate);

    /// <summary>
    /// No ordering is applied, so when several rows match, the database chooses which one comes
    /// first.
    /// </summary>
    public async Task<T?> FirstAsync(Expression<Func<T, bool>> predicate) => await _dbSet.FirstOrDefaultAsync(predicate);

    public async Task<IEnumerable<T>> Find(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default) =>
        await _dbSet.Where(predicate).ToListAsync(cancellationToken);

    public IQueryable<T> GetQuery(Expression<Func<T, bool>> predicate) => _dbSet.Where(predicate);

    public Task<bool> Contains(Expression<Func<T, bool>> predicate) => _dbSet.AnyAsync(predicate);

    public Task<int> Count(Expression<Func<T, bool>> predicate) => _dbSet.CountAsync(predicate);

    /// <summary>
    /// Null when nothing matches; throws when more than one row does.
    /// </summary>
    public async Task<T> SingleAsync(ISpecification<T> specification) => (await ApplySpecification(specification).SingleOrDefaultAsync())!;

    /// <summary>
    /// The ! only silences the nullable warning; null still comes back when nothing matches.
    /// </summary>
    public async Task<T> FirstAsync(ISpecification<T> specification) => (await ApplySpecification(specification).FirstOrDefaultAsync())!;

    public async Task<IEnumerable<T>> Find(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        await ApplySpecification(specification).ToListAsync(cancellationToken);

    public IQueryable<T> GetQuery(ISpecification<T> specification) => ApplySpecification(specification);

    public Task<bool> Contains(ISpecification<T> specification) => ApplySpecification(specification).AnyAsync();

    public Task<int> Count(ISpecification<T> specification) => ApplySpecification(specification).CountAsync();

    /// <summary>
    /// ToQueryString renders the SQL that EF Core would send for the specification without running
    /// it, which is useful for checking what a specification produces.
    /// </summary>
    public string GetSQL(ISpecification<T> spec) => ApplySpecification(spec).ToQueryString();

    /// <summary>
    /// AddAsync only starts tracking the entity as Added; no row is written until the context is
    /// saved.
    /// </summary>
    public async Task Add(T entity, CancellationToken cancellationToken = default) => await _dbSet.AddAsync(entity, cancellationToken);

    public Task AddRange(IEnumerable<T> entities, CancellationToken cancellationToken = default) => _dbSet.AddRangeAsync(entities, cancellationToken);

    public void Remove(T entity) => _dbSet.Remove(entity);

    public void RemoveRange(IEnumerable<T> entities) => _dbSet.RemoveRange(entities);

    /// <summary>
    /// Update marks the entity as Modified, so all of its columns are written on the next save, not
    /// just the ones that changed.
    /// </summary>
    public void Update(T entity) => _dbSet.Update(entity);

    public Task<int> Count() => _dbSet.CountAsync();

    /// <summary>
    /// Ordering uses OrderBy when both are set; paging applies last.
    /// </summary>
    protected IQueryable<T> ApplySpecification(ISpecification<T> specification)
    {
        // With NoTracking the results stay out of the change tracker, so edits to them are saved
        // only if the entity is later passed to Update.
        var query = specification.NoTracking ? _dbSet.AsNoTracking() : _dbSet.AsQueryable();

        if (specification.Criteria is not null)
            query = query.Where(specification.Criteria);

        // Includes are applied by expression first, then by string path, then through any custom
        // functions in IncludeList, each one extending the query built so far.
        query = specification.Includes.Aggregate(query, (current, include) => current.Include(include));
        query = specification.IncludeStrings.Aggregate(query, (current, include) => current.Include(include));
        query = specification.IncludeList.Aggregate(query, (current, include) => include(current));

        if (specification.OrderBy is not null)
            query = query.OrderBy(specification.OrderBy);
        else if (specification.OrderByDescending is not null)
            query = query.OrderByDescending(specification.OrderByDescending);

        // Skip and Take come after the filter, the includes and the ordering, so a page is cut
        // from the ordered result; for example, Skip 20 and Take 10 give rows 21 to 30.
        if (specification.IsPagingEnabled)
            query = query.Skip(specification.Skip).Take(specification.Take);

        return query;
    }

    /// <summary>
    /// The context belongs to the unit of work, which disposes it.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
