/*
 * Wraps a DbContextBase as a unit of work. Repositories are built by reflection over the shared
 * context and cached per entity type name. Saves return Result values instead of throwing.
 * Transactions, raw SQL and raw commands go straight to the context's Database facade. Dispose
 * releases the context first, then each cached repository.
 */
using System.Collections;
using System.Data.Common;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.Domain.Entities;
using LANBERO.Domain.Interfaces;
using LANBERO.Domain.ValueObjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace LANBERO.Infrastructure.Persistence.SQL;

public class SqlUnitOfWork : ISqlUnitOfWork
{

    private readonly DbContextBase _context;
    /// <summary>
    /// Created on the first repository request and keyed by the entity type's simple Name rather
    /// than its full name. GetRepository and GetGenericRepository both store into this table.
    /// </summary>
    private Hashtable? _repositories;
    private bool disposed = false;


    public SqlUnitOfWork(DbContextBase dbContext)
    {
        _context = dbContext;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                _context.Dispose();

                try
                {
                    // Iterates over a copy because entries are removed from the live table inside
                    // the loop, which would invalidate an enumerator over it.
                    foreach (DictionaryEntry entry in new Hashtable(_repositories!))
                    {
                        _repositories!.Remove(entry.Key);
                        // call the dispose method of each repository to ensure releasing also custom resource unmanaged manually
                        ((IDisposable)entry.Value!).Dispose();
                    }
                }
                catch
                {
                    // Silencieux
                }
                finally
                {
                    // Runs even when a repository's Dispose throws, so the cache is dropped either
                    // way.
                    _repositories = null;
                }
            }
        }
        disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public DbCommand CreateCommand
    {
        get
        {
            return _context.Database.GetDbConnection().CreateCommand();
        }
    }


    public ValueTask<DbTransaction> GetDbTransaction
    {
        get
        {
            // Each read of this property starts a new transaction through the context, which opens
            // the connection and runs the context's later commands in it.
            return ValueTask.FromResult(_context.Database.BeginTransaction().GetDbTransaction());
        }
    }


    public IRepository<TEntity> GetGenericRepository<TEntity>(bool outofScope = false) where TEntity : class
    {
        if (_repositories == null)
            _repositories = new Hashtable();

        string? type = typeof(TEntity).Name;

        if (!_repositories.ContainsKey(type))
        {
            // The generic repository type is closed over TEntity at run time and given the shared
            // context, so every cached repository sees the same change tracker.
            var repositoryInstance = Activator.CreateInstance(typeof(GenericRepository<>).MakeGenericType(typeof(TEntity)), _context);
            _repositories.Add(type, repositoryInstance);
        }

        return (IRepository<TEntity>)_repositories[type]!;
    }


    public IRepository<TEntity> GetRepository<TEntity>(bool outofScope = false) where TEntity : class
    {
        if (outofScope)
        {
            // An out-of-scope repository gets a cloned context and is not cached, so this unit of
            // work neither reuses nor disposes it.
            return (IRepository<TEntity>)Activator.CreateInstance(typeof(Repository<>).MakeGenericType(typeof(TEntity)), _context.Clone())!;
        }

        if (_repositories == null)
            _repositories = new Hashtable();

        string? type = typeof(TEntity).Name;

        if (!_repositories.ContainsKey(type))
        {
            var repositoryInstance = Activator.CreateInstance(typeof(Repository<>).MakeGenericType(typeof(TEntity)), _context);
            _repositories.Add(type, repositoryInstance);
        }


        return (IRepository<TEntity>)_repositories[type]!;
    }



    public async Task<Result<int>> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        try
        {

            var changes = await _context.SaveChangesAsync(cancellationToken);

            return Result<int>.Success(changes);
        }
        catch (DbUpdateException ex)
        {
            // 2627 and 2601 are SQL Server's unique constraint and unique index violation numbers.
            // Such failures get code 1010, while other failures use the message-only Failure
            // overload.
            if (IsDuplicateKeyViolation(ex))
            {
                return Result<int>.Failure(ex.GetBaseException().Message, 1010);
            }

            return Result<int>.Failure(ex.GetBaseException().Message);
        }
        catch (Exception ex)
        {
            // Any other exception, cancellation included, is returned as a failure rather than
            // rethrown.
            return Result<int>.Failure(ex.GetBaseException().Message);
        }
    }

    private bool IsDuplicateKeyViolation(DbUpdateException ex)
    {
        return ex.InnerException is SqlException sqlEx && (sqlEx.Number == 2627 || sqlEx.Number == 2601);
    }

    public IDbContextTransaction BeginTransaction() => _context.Database.BeginTransaction();

    public void CommitTransaction()
    {
        _context.Database.CommitTransaction();
    }

    public void RollBackTransaction()
    {
        _context.Database.RollbackTransaction();
    }

    public async Task ExecuteSqlAsync(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return;
        }

        // The SQL is sent as-is, and blank or whitespace input returns without reaching the
        // database.
        await _context.Database.ExecuteSqlRawAsync(sql);
    }

    public IQueryable<T> QuerySqlAsync<T>(string sql) where T : class
    {
        // Nothing runs here. The SQL executes only when the returned query is enumerated, with any
        // further LINQ operators composed on top of it.
        return _context.Set<T>().FromSqlRaw(sql);
    }

    public void ClearTrackedChanges()
    {
        // Only IntegrationEntity entries are detached, and every other tracked entity keeps its
        // state for the next save.
        foreach (var entry in _context.ChangeTracker.Entries())
        {
            if (entry.Entity is IntegrationEntity)
            {
                entry.State = EntityState.Detached;
            }
        }
    }

}
