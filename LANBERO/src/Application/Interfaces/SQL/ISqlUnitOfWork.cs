/*
 * EF Core unit-of-work contract. It begins, commits or rolls back transactions; hands out
 * repositories; clears tracked changes; returns the save result as Result<int>; and runs raw SQL
 * either as a command or as a typed queryable.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using LANBERO.Domain.ValueObjects;

namespace LANBERO.Application.Interfaces.SQL;

public interface ISqlUnitOfWork : IDisposable
{
    DbCommand CreateCommand { get; }
    /// <summary>
    /// Exposed as a ValueTask property, so callers await the property itself.
    /// </summary>
    ValueTask<DbTransaction> GetDbTransaction { get; }
    void CommitTransaction();
    void RollBackTransaction();
    IDbContextTransaction BeginTransaction();
    IRepository<TEntity> GetRepository<TEntity>(bool outofScope = false)
        where TEntity : class;
    IRepository<TEntity> GetGenericRepository<TEntity>(bool outofScope = false)
        where TEntity : class;

    void ClearTrackedChanges();
    Task<Result<int>> SaveChangesAsync(CancellationToken cancellationToken = default);
    Task ExecuteSqlAsync(string sql);
    /// <summary>
    /// Returns an IQueryable rather than a Task.
    /// </summary>
    IQueryable<T> QuerySqlAsync<T>(string sql) where T : class;

}
