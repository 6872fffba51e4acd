/*
 * Builds MongoDB aggregation pipelines from the match, skip, limit and filter values that a
 * subclass sets. Callers can register extra raw stages that run after the match, or before it; the
 * pre-match stages are only used by the pagination builders. GetPipeline returns the match, then
 * skip and limit when paging is on, then the extra stages. GetPipelineForPagination wraps the
 * paging in a $facet, so one query returns both a page of documents and the total count, read as
 * FacetResult. The stage lists are kept on the instance, so a stage added once is included in
 * every pipeline built from it afterwards.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using LANBERO.Domain.Entities.MongoDb;
using LANBERO.Domain.Interfaces.MongoDb;
namespace LANBERO.Infrastructure.Persistence.Mongo
{
    public class MongoBaseSpecification<T>
        : IMongoSpecification<T>
    {
        /// <summary>
        /// Stages added by AppendPipeline and appended last. In paginated pipelines they come after
        /// the $facet, so they act on the facet document rather than on T.
        /// </summary>
        private readonly List<BsonDocumentPipelineStageDefinition<T, T>> _stages = [];
        /// <summary>
        /// Stages added by AppendPreMatchPipeline and placed before the match; GetPipeline does not
        /// read them.
        /// </summary>
        private readonly List<BsonDocumentPipelineStageDefinition<T, T>> _preMatchStages = [];

        /// <summary>
        /// Rendered again into the $match at the start of each $facet branch, so it must describe
        /// the same condition as MatchStage.
        /// </summary>
        public FilterDefinition<T> FilterDefinition { get; protected set; }
        public BsonDocumentPipelineStageDefinition<T, T> MatchStage { get; protected set; }
        /// <summary>
        /// Set only during construction; the pagination builders throw if this stage or SkipStage
        /// is null.
        /// </summary>
        public BsonDocument LimitStage { get; protected init; }
        public BsonDocument SkipStage { get; protected init; }
        public BsonDocument ProjectStage { get; protected set; }


        public PipelineDefinition<T, T> Default { get; protected set; } = new EmptyPipelineDefinition<T>();

        public string Filter { get; protected set; }

        public int Take { get; protected set; }
        public int Skip { get; protected set; }
        public bool IsPagingEnabled { get; protected set; }

        public int Total { get; set; }

        public PipelineDefinition<T, T> GetPipeline()
        {
            // Default itself is left as it is, so each call returns the same stages. Skip and limit
            // are only added with paging on.
            var pipeline = Default.AppendStage(MatchStage);
            // With paging off, the pipeline returns every matched document.
            if (IsPagingEnabled)
            {
                pipeline = pipeline
                    .AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(SkipStage))
                    .AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(LimitStage));
            }

            foreach (var stage in _stages)
            {
                pipeline = pipeline.AppendStage(stage);
            }

            return pipeline;
        }


        /// <summary>
        /// Produces the pre-match stages, the match, one $facet, and then the appended stages, in
        /// that order. The facet has a "data" branch (match, skip, limit, lookups, then the
        /// optional projection) and a "totalCount" branch (match, then $count into "count").
        /// </summary>
        public PipelineDefinition<T, FacetResult<T>> GetPipelineForPagination(BsonDocument project = null, params BsonDocument[] lookUps)
        {
            // Assigned before the checks, so the projection stays on the property even when a
            // check throws.
            ProjectStage = project;
            if (!IsPagingEnabled)
            {
                throw new Exception("Pagination is not enabled");
            }
            if (LimitStage == null || SkipStage == null)
            {
                throw new Exception("Limit and Skip stages are required for pagination");
            }
            var pipeline = Default;
            foreach (var stage in _preMatchStages)
            {
                pipeline = pipeline.AppendStage(stage);
            }

            pipeline = pipeline.AppendStage(MatchStage);
            // Lookups come after skip and limit, so they run only on the documents of one page,
            // for example at most 50 with the default take.
            var dataStages = new List<BsonDocument>
            {
                new("$match", RenderFilterDefinition(FilterDefinition)),
                SkipStage,
                LimitStage
            };
            dataStages.AddRange(lookUps);

            if (ProjectStage is not null)
            {
                dataStages.Add(ProjectStage);
            }

            // Both branches get the same input. This means totalCount counts every match whatever
            // the skip and limit are. With no matches, $count emits no document, so that array is
            // empty rather than holding a count of zero.
            pipeline = pipeline.AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(new BsonDocument("$facet", new BsonDocument
            {
                {"data", new BsonArray(dataStages) },
                {"totalCount",new BsonArray{
                    new BsonDocument("$match", RenderFilterDefinition(FilterDefinition)),
                    new BsonDocument("$count", "count")

                }
                }

            })));
            foreach (var stage in _stages)
            {
                pipeline = pipeline.AppendStage(stage);
            }
            return pipeline.As<T, T, FacetResult<T>>();
        }


        /// <summary>
        /// Builds the same stages as the overload above. Only the type the result is read as
        /// changes, to FacetResult&lt;K&gt;.
        /// </summary>
        public PipelineDefinition<T, FacetResult<K>> GetPipelineForPagination<K>(BsonDocument project = null, params BsonDocument[] lookUps)
        {
            ProjectStage = project;
            if (!IsPagingEnabled)
            {
                throw new Exception("Pagination is not enabled");
            }
            if (LimitStage == null || SkipStage == null)
            {
                throw new Exception("Limit and Skip stages are required for pagination");
            }
            var pipeline = Default;
            foreach (var stage in _preMatchStages)
            {
                pipeline = pipeline.AppendStage(stage);
            }

            pipeline = pipeline.AppendStage(MatchStage);
            var dataStages = new List<BsonDocument>
            {
                new("$match", RenderFilterDefinition(FilterDefinition)),
                SkipStage,
                LimitStage
            };
            dataStages.AddRange(lookUps);

            if (ProjectStage is not null)
            {
                dataStages.Add(ProjectStage);
            }

            pipeline = pipeline.AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(new BsonDocument("$facet", new BsonDocument
            {
                {"data", new BsonArray(dataStages) },
                {"totalCount",new BsonArray{
                    new BsonDocument("$match", RenderFilterDefinition(FilterDefinition)),
                    new BsonDocument("$count", "count")

                }
                }

            })));
            foreach (var stage in _stages)
            {
                pipeline = pipeline.AppendStage(stage);
            }
            return pipeline.As<T, T, FacetResult<K>>();
        }

        /// <summary>
        /// The stage is added to a list kept on the instance, and every later pipeline built from
        /// this object includes it.
        /// </summary>
        public void AppendPipeline(BsonDocument stage, bool mergeExisting = false)
        {
            _stages.Add(new BsonDocumentPipelineStageDefinition<T, T>(stage));
        }

        public void AppendPreMatchPipeline(BsonDocument stage, bool mergeExisting = false)
        {
            _preMatchStages.Add(new BsonDocumentPipelineStageDefinition<T, T>(stage));
        }

        /// <summary>
        /// Uses the serializer registered for T in the global registry to turn the typed filter
        /// into a plain BsonDocument. This lets it be embedded in hand-built $match and $facet
        /// documents.
        /// </summary>
        protected BsonDocument RenderFilterDefinition(FilterDefinition<T> filterDefinition)
        {

            var serializerRegistry = BsonSerializer.SerializerRegistry;
            var serializer = serializerRegistry.GetSerializer<T>();
            var renderParams = new RenderArgs<T>(
                 serializer,
                 serializerRegistry,
                 new PathRenderArgs(),
                 false,
                 false,
                 false
             );
             
            return filterDefinition.Render(renderParams);
        }

    }

}
