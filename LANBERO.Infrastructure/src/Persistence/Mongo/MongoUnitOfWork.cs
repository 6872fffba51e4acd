using MongoDB.Driver;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using LANBERO.Application.Interfaces.Mongo;

namespace LANBERO.Infrastructure.Persistence.Mongo;

/// <summary>
/// Keeps one repository per collection name and type for the lifetime of this instance.
/// </summary>
public class MongoUnitOfWork : IMongoUnitOfWork, IDisposable
{
    private readonly IMongoDatabase _database;
    private readonly Dictionary<(string, Type), object> _repositories;

    private readonly IMongoClient mongoClient;

    public MongoUnitOfWork(IMongoClient mongoClient, string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new ArgumentException($"'{nameof(databaseName)}' cannot be null or whitespace.", nameof(databaseName));
        }

        this.mongoClient = mongoClient;

        _database = this.mongoClient.GetDatabase(databaseName);
        _repositories = [];
    }

    public async Task<IClientSessionHandle> BeginTransactionAsync()
    {
        // This only opens a session. The caller must start the transaction on it and dispose the
        // handle.
        return await mongoClient.StartSessionAsync();
    }

    public IMongoRepository<T> GetRepository<T>(string collectionName = null)
    {
        // Matches the repository's own default of naming the collection after T.
        collectionName ??= typeof(T).Name; // Default to type name if not provided

        // The cache key holds T too, so the same name asked for with another T gets its own
        // repository.
        if (!_repositories.TryGetValue((collectionName, typeof(T)), out var repositoryInstance))
        {
            repositoryInstance = new MongoRepository<T>(_database.GetCollection<T>(collectionName));
            _repositories.Add((collectionName, typeof(T)), repositoryInstance);
        }

        return (IMongoRepository<T>)repositoryInstance;
    }

    public IMongoDatabase GetDatabase => _database;


    #region  IDisposable
    private bool disposedValue;

    /// <summary>
    /// Nothing is disposed here; the client passed in is not released.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {

            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Không thay đổi mã này. Đặt mã dọn dẹp trong phương thức 'Dispose(bool disposing)'.
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
