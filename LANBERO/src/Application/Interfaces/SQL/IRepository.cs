/*
 * EF Core repository contract for one entity type. Every query exists in two forms: one takes a
 * predicate expression and one takes an ISpecification<T>. GetQuery returns an IQueryable that the
 * caller can compose further, while the other query methods return results. Add and AddRange are
 * asynchronous, while Remove, RemoveRange and Update are synchronous. No member here saves
 * changes; SaveChangesAsync is declared on ISqlUnitOfWork.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace LANBERO.Application.Interfaces.SQL;

public interface IRepository<T> : IDisposable where T : class
{
    DbSet<T> GetDbSet();
    #region Async   
    /// <summary>
    /// The key type K is chosen by the caller, and the result is nullable.
    /// </summary>
    Task<T?> FindById<K>(K id);
    /// <summary>
    /// Unlike the predicate overload below, this one declares a non-nullable result.
    /// </summary>
    Task<T> SingleAsync(Guid id);
    Task<T?> SingleAsync(Expression<Func<T, bool>> predicate);
    Task<T?> FirstAsync(Expression<Func<T, bool>> predicate);
    Task<IEnumerable<T>> Find(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default);
    IQueryable<T> GetQuery(Expression<Func<T, bool>> predicate);
    Task<bool> Contains(Expression<Func<T, bool>> predicate);
    Task<int> Count(Expression<Func<T, bool>> predicate);
    Task<T> SingleAsync(ISpecification<T> specification);
    Task<T> FirstAsync(ISpecification<T> specification);
    Task<IEnumerable<T>> Find(ISpecification<T> specification, CancellationToken cancellationToken = default);
    IQueryable<T> GetQuery(ISpecification<T> specification);
    Task<bool> Contains(ISpecification<T> specification);
    Task<int> Count(ISpecification<T> specification);
    /// <summary>
    /// Takes a specification and returns a string.
    /// </summary>
    string GetSQL(ISpecification<T> spec);

    #endregion

    Task Add(T entity, CancellationToken cancellationToken = default);
    Task AddRange(IEnumerable<T> entities, CancellationToken cancellationToken = default);
    void Remove(T entity);
    void RemoveRange(IEnumerable<T> entities);
    void Update(T entity);
    Task<int> Count();
}
