/*
 * Contract for MongoDB access to one document type. It covers inserts, optionally joined to a
 * client session; find, update, delete and count by FilterDefinition; FindAll with optional skip
 * and limit; aggregation pipelines; direct collection access; and paginated results from facet
 * pipelines.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using LANBERO.Domain.Entities.MongoDb;
using LANBERO.Shared.Models;

namespace LANBERO.Application.Interfaces.Mongo;

public interface IMongoRepository<T> : IDisposable
{
    Task Insert(T entity, CancellationToken cancellationToken = default);
    /// <summary>
    /// The session handle lets an insert take part in a transaction, such as one begun by
    /// IMongoUnitOfWork.BeginTransactionAsync.
    /// </summary>
    Task Insert(T entity, IClientSessionHandle clientSessionHandle, CancellationToken cancellationToken = default);
    Task<T> Find(FilterDefinition<T> filter);
    Task Update(FilterDefinition<T> filter, UpdateDefinition<T> update);
    Task Delete(FilterDefinition<T> filter);
    Task<long> Count(FilterDefinition<T> filter);
    Task<List<T>> FindAll();
    Task<List<T>> FindAll(FilterDefinition<T> filter);
    Task<List<T>> FindAll(FilterDefinition<T> filter, int skip, int limit);
    Task<List<T>> FindAll(FilterDefinition<T> filter, int skip, int limit, CancellationToken cancellationToken);
    /// <summary>
    /// These overloads differ only in the pipeline's output type: raw BsonDocument, the document
    /// type itself, or any type K.
    /// </summary>
    Task<List<BsonDocument>> Find(PipelineDefinition<T, BsonDocument>pipelineDefinition);
    Task<List<T>> Find(PipelineDefinition<T, T>pipelineDefinition);
    Task<List<K>> Find<K>(PipelineDefinition<T, K>pipelineDefinition);
    IMongoCollection<T> GetCollection();
    /// <summary>
    /// The pipeline must produce FacetResult&lt;T&gt;. Page and pageSize are passed alongside it to
    /// build the PaginatedList.
    /// </summary>
    Task<PaginatedList<T>> GetPaginatedList(PipelineDefinition<T, FacetResult<T>> pipelineDefinition, int page, int pageSize);
    Task<PaginatedList<K>> GetPaginatedList<K>(PipelineDefinition<T, FacetResult<K>> pipelineDefinition, int page, int pageSize);

}
