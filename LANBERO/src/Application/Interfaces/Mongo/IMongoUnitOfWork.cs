/*
 * Starts Mongo session transactions and exposes the database and typed repositories.
 */
using MongoDB.Driver;

namespace LANBERO.Application.Interfaces.Mongo;

public interface IMongoUnitOfWork : IDisposable
{
    Task<IClientSessionHandle> BeginTransactionAsync();
    /// <summary>
    /// The collection name is optional.
    /// </summary>
    IMongoRepository<T> GetRepository<T>(string? collectionName = null);
    IMongoDatabase GetDatabase { get; }
}
