/*
 * Concrete specifications that fill in the base's match, skip and limit stages from either a
 * driver filter or a filter string parsed by MongoQueryParser. Pages are 1-based.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Driver;
using LANBERO.Domain.Entities.MongoDb;
using LANBERO.Infrastructure.Persistence.Mongo.Common.Extensions;

namespace LANBERO.Infrastructure.Persistence.Mongo
{
    public class MongoGenericSpecification<T> : MongoBaseSpecification<T>
    {
        public MongoGenericSpecification(FilterDefinition<T> filter, int take = 50, int page = 1)
        {
            FilterDefinition = filter;
            Take = take;
            // For example, take 50 and page 3 give 50 × 2 = 100 skipped documents; page 1 gives 0.
            Skip = take * (page - 1);
            IsPagingEnabled = true;

            // MatchStage and FilterDefinition come from the same filter, so the facet branches
            // repeat the outer match.
            MatchStage = new BsonDocumentPipelineStageDefinition<T, T>(new BsonDocument("$match", RenderFilterDefinition(filter)));
            SkipStage = new BsonDocument("$skip", Skip);
            LimitStage = new BsonDocument("$limit", take);
        }
        public MongoGenericSpecification(string filter, int take = 50, int page = 1)
        {
            Filter = filter;
            Take = take;
            Skip = take * (page - 1);
            IsPagingEnabled = true;
            // The string is parsed once, and the body of its $match becomes FilterDefinition
            // through the driver's implicit conversion from BsonDocument.
            var matchStage = MongoQueryParser.BuildMatchStage<T>(filter);
            FilterDefinition = matchStage["$match"].AsBsonDocument;
            MatchStage = new BsonDocumentPipelineStageDefinition<T, T>(matchStage);
            SkipStage = new BsonDocument("$skip", Skip);
            LimitStage = new BsonDocument("$limit", take);
        }
        /// <summary>
        /// Builds only the match stage. Paging stays off, and the skip and limit stages and
        /// FilterDefinition are left unset.
        /// </summary>
        public MongoGenericSpecification(string filter)
        {
            Filter = filter;
            // Without paging, this instance works with GetPipeline, while GetPipelineForPagination
            // throws.
            MatchStage = new BsonDocumentPipelineStageDefinition<T, T>(MongoQueryParser.BuildMatchStage<T>(filter));
        }
    }
}
