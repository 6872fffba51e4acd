using MongoDB.Driver;

namespace LANBERO.Domain.Interfaces.MongoDb;

/// <summary>
/// Describes one document query as an aggregation pipeline.
/// </summary>
public interface IMongoSpecification<T>
{
    FilterDefinition<T> FilterDefinition { get; }
    PipelineDefinition<T, T> GetPipeline();
}
