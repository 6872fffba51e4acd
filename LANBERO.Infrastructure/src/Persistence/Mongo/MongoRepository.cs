/*
 * Wraps one MongoDB collection of T in async methods for find, count, update, delete, aggregation,
 * pagination and insert, and each of them passes straight through to the driver on that
 * collection. The collection is set once at construction. It can be given directly, or taken from
 * a database by T's simple type name, or from a client whose database name comes from the
 * "MongoDb:DatabaseName" setting. The paginated methods expect a facet pipeline that yields one
 * document carrying Data and TotalCount. Disposal only sets a flag.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.Configuration;
using LANBERO.Domain.Entities.MongoDb;
using LANBERO.Application.Interfaces.Mongo;
using LANBERO.Shared.Models;
using LANBERO.Application.Interfaces;

namespace LANBERO.Infrastructure.Persistence.Mongo;

public class MongoRepository<T> : IMongoRepository<T>, IDisposable
{
    private readonly IMongoCollection<T> _collection;

    public MongoRepository(IMongoDatabase database)
    {
        // The collection name is typeof(T).Name, the short name without namespace, so an entity
        // class Order maps to the collection "Order".
        _collection = database.GetCollection<T>(typeof(T).Name);
    }

    public MongoRepository(IMongoCollection<T> collection)
    {
        _collection = collection;
    }

    /// <summary>
    /// Chains to the database constructor, so the collection is still named after T.
    /// </summary>
    public MongoRepository(IMongoClient client, IConfiguration configuration) : this(client.GetDatabase(configuration["MongoDb:DatabaseName"]))
    {

    }

    public async Task<T> Find(FilterDefinition<T> filter)
    {
        // Gives default(T), which is null for reference types, when nothing matches. When several
        // documents match, it returns the first one the server sends back.
        return await _collection.Find(filter).FirstOrDefaultAsync();
    }

    public async Task Update(FilterDefinition<T> filter, UpdateDefinition<T> update)
    {
        // Changes only the first matching document and does not upsert. The result is discarded,
        // so a filter that matches nothing passes silently.
        await _collection.UpdateOneAsync(filter, update);
    }

    public async Task Delete(FilterDefinition<T> filter)
    {
        // Unlike Update, this removes every matching document, and an empty filter clears the
        // whole collection.
        await _collection.DeleteManyAsync(filter);
    }

    public async Task<long> Count(FilterDefinition<T> filter)
    {
        // Passing null leaves the count options at the driver defaults.
        return await _collection.CountDocumentsAsync(filter, null);
    }

    public async Task<List<T>> FindAll()
    {
        // An empty BsonDocument matches every document, so the whole collection is loaded into
        // memory.
        var cursor = await _collection.FindAsync<T>(new BsonDocument());
        return await cursor.ToListAsync();
    }

    public async Task<List<T>> FindAll(FilterDefinition<T> filter)
    {
        var cursor = await _collection.FindAsync<T>(filter);
        return await cursor.ToListAsync();
    }

    public async Task<List<T>> FindAll(FilterDefinition<T> filter, int skip, int limit)
    {
        // Skip and Limit are applied on the server. For page 3 with 20 items per page, a caller
        // passes skip 40 and limit 20.
        var options = new FindOptions<T>
        {
            Skip = skip,
            Limit = limit
        };

        var cursor = await _collection.FindAsync(filter, options);
        return await cursor.ToListAsync();
    }

    public async Task<List<T>> FindAll(FilterDefinition<T> filter, int skip, int limit, CancellationToken cancellationToken)
    {
        var options = new FindOptions<T>
        {
            Skip = skip,
            Limit = limit
        };

        // The token reaches both the query and the cursor drain, so it can cancel either step.
        var cursor = await _collection.FindAsync(filter, options, cancellationToken);
        return await cursor.ToListAsync(cancellationToken);
    }

    //Pipeline
    public async Task<List<BsonDocument>> Find(PipelineDefinition<T, BsonDocument> pipelineDefinition)
    {
        // The whole pipeline output is buffered into a list.
        return await _collection.Aggregate(pipelineDefinition).ToListAsync();
    }

    public async Task<List<T>> Find(PipelineDefinition<T, T> pipelineDefinition)
    {
        return await _collection.Aggregate(pipelineDefinition).ToListAsync();
    }

    public async Task<List<K>> Find<K>(PipelineDefinition<T, K> pipelineDefinition)
    {
        return await _collection.Aggregate(pipelineDefinition).ToListAsync();
    }

    // Thực thi pipeline và phân trang kết quả
    public async Task<PaginatedList<T>> GetPaginatedList(
        PipelineDefinition<T, FacetResult<T>> pipelineDefinition, // Pipeline để thực thi
        int page,                                         // Số trang hiện tại
        int pageSize)                                     // Số bản ghi mỗi trang
    {
        // Thực thi pipeline và lấy kết quả
        var facetResult = await _collection
            .Aggregate(pipelineDefinition)
            .FirstOrDefaultAsync();

        // Lấy danh sách dữ liệu
        var items = facetResult?.Data ?? new List<T>();
        // The total is read from the first TotalCount element. If the pipeline yields no document
        // or an empty TotalCount, the total is 0, which matches the empty Data fallback.
        var totalItems = facetResult?.TotalCount.FirstOrDefault()?.Count ?? 0;

        // Trả về PaginatedList<T>
        return PaginatedList<T>.CreateAsync(items.AsReadOnly(), (int)totalItems, page, pageSize);
    }

    // Thực thi pipeline và phân trang kết quả
    public async Task<PaginatedList<K>> GetPaginatedList<K>(
        PipelineDefinition<T, FacetResult<K>> pipelineDefinition, // Pipeline để thực thi
        int page,                                         // Số trang hiện tại
        int pageSize)                                     // Số bản ghi mỗi trang
    {
        // Thực thi pipeline và lấy kết quả
        var facetResult = await _collection
            .Aggregate(pipelineDefinition)
            .FirstOrDefaultAsync();

        // Lấy danh sách dữ liệu
        var items = facetResult?.Data ?? new List<K>();
        // Same logic as the T overload, but the facet's Data is projected to K.
        var totalItems = facetResult?.TotalCount.FirstOrDefault()?.Count ?? 0;

        // Trả về PaginatedList<K>
        return PaginatedList<K>.CreateAsync(items.AsReadOnly(), (int)totalItems, page, pageSize);
    }

    //Transaction
    public async Task Insert(T entity, IClientSessionHandle clientSessionHandle, CancellationToken cancellationToken = default)
    {
        // The insert runs in the caller's session, so it commits or aborts with that transaction.
        // Starting and ending the transaction is left to the caller.
        await _collection.InsertOneAsync(clientSessionHandle, entity, null, cancellationToken);
    }


    //use for other transaction provider
    public async Task Insert(T entity, CancellationToken cancellationToken = default)
    {
        // A standalone insert that is not tied to any session.
        await _collection.InsertOneAsync(entity, null, cancellationToken);
    }


    #region  IDisposable
    private bool disposedValue;


    protected virtual void Dispose(bool disposing)
    {
        // No resources are held, so the flag only makes repeated Dispose calls do nothing.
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
        // No finalizer is declared here, so this has an effect only if a subclass adds one.
        GC.SuppressFinalize(this);
    }
    #endregion

    public IMongoCollection<T> GetCollection()
    {
        // Exposes the raw collection so callers can run driver operations that this class does not
        // wrap.
        return _collection;
    }
}
