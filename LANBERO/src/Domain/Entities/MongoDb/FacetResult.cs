using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace LANBERO.Domain.Entities.MongoDb;

/// <summary>
/// Output of the pagination $facet: one page of data and the count of every match.
/// </summary>
public class FacetResult<T>
{
    [BsonElement("data")]
    public List<T> Data { get; set; } = [];

    [BsonElement("totalCount")]
    public List<AggregateCountResult> TotalCount { get; set; } = [];
}
