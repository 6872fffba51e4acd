/*
 * Builds MongoDB aggregation pipelines from text. A filter string becomes one $match stage, and a
 * pipe-separated field list becomes an optional $project stage. Property names are resolved
 * case-insensitively against T and mapped to their stored element names. Extension methods append
 * $skip/$limit paging, or a Category $lookup with $unwind and a nested $project, to a pipeline
 * such as the one BuildPipeline returns, and can print its rendered stages.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using LANBERO.Domain.ValueObjects;
using LANBERO.Infrastructure.Persistence.Mongo.Helpers;
using LANBERO.Shared.Converters;

namespace LANBERO.Infrastructure.Persistence.Mongo.Common.Extensions;

public static class MongoQueryParser
{
    public static PipelineDefinition<T, T> BuildPipeline<T>(string filterString, string resultPart)
    {
        var matchStage = BuildMatchStage<T>(filterString);

        // The match stage always comes first, even when it is empty and matches everything.
        var stages = new List<BsonDocument> { matchStage };

        if (!string.IsNullOrWhiteSpace(resultPart))
        {
            var projectionStage = BuildProjectStage<T>(resultPart);

            // BuildProjectStage returns an empty document when no field resolves; in that case no
            // stage is added, so every field is kept.
            if (projectionStage.ElementCount > 0)
                stages.Add(projectionStage);
        }

        return PipelineDefinition<T, T>.Create(stages);
    }

    public static PipelineDefinition<T, T> SetPaging<T>(this PipelineDefinition<T, T> pipeline, int page, int pageSize)
    {
        // Pages start at 1, and any lower page is treated as 1. For example, page 3 with pageSize
        // 20 skips 40 documents and limits the result to 20.
        var skip = ((page < 1 ? 1 : page) - 1) * pageSize;

        return pipeline
            .AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(new BsonDocument("$skip", skip)))
            .AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(new BsonDocument("$limit", pageSize)));
    }

    public static void LogToConsole<T>(this PipelineDefinition<T, T> pipeline)
    {
        // Rendering needs a serializer for T, which the global registry supplies. Each rendered
        // stage is then printed as indented JSON, with a comma between stages.
        var registry = BsonSerializer.SerializerRegistry;
        var documentSerializer = registry.GetSerializer<T>();

        var renderArgs = new RenderArgs<T>(documentSerializer, registry);

        var rendered = pipeline.Render(renderArgs);

        var documents = rendered.Documents;

        var pretty = string.Join(",\n", documents.Select(d =>
            d.ToJson(new JsonWriterSettings { Indent = true })));

        Console.WriteLine("Rendered Pipeline:\n" + pretty);
    }
    public static PipelineDefinition<T, T> AddNestedProjection<T, TProperty>(
        this PipelineDefinition<T, T> pipeline,
        string nestedPropertyName,
        Expression<Func<TProperty, object>> includeFieldsExpression)
    {
        // The lookup always reads the Category collection, matching this document's ParentId to
        // Category's _id, and stores the matches in an array named nestedPropertyName.
        var lookupStage = new BsonDocument(
            "$lookup", new BsonDocument
            {
                { "from", "Category" },
                { "localField", "ParentId" },
                { "foreignField", "_id" },
                { "as", nestedPropertyName }
            });

        pipeline = pipeline.AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(lookupStage));

        // Unwinding turns that array into embedded documents. preserveNullAndEmptyArrays keeps
        // documents that have no match instead of dropping them.
        var unwindStage = new BsonDocument(
            "$unwind", new BsonDocument
            {
                { "path", $"${nestedPropertyName}" },
                { "preserveNullAndEmptyArrays", true }
            });

        pipeline = pipeline.AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(unwindStage));

        var includedFields = ExtractPropertyNames(includeFieldsExpression);

        // The projection keeps only _id and the listed nested fields, so every other top-level
        // field is removed from the output.
        var projectionDoc = new BsonDocument();

        foreach (var field in includedFields)
            projectionDoc[$"{nestedPropertyName}.{field}"] = 1;

        projectionDoc["_id"] = 1;

        var projectStage = new BsonDocument("$project", projectionDoc);

        return pipeline.AppendStage(new BsonDocumentPipelineStageDefinition<T, T>(projectStage));
    }

    private static List<string> ExtractPropertyNames<T>(Expression<Func<T, object>> expression)
    {
        var names = new List<string>();

        // Three shapes are handled: an anonymous object such as x => new { x.Name, x.Code }, a
        // single member x => x.Name, and a member boxed to object by a Convert node, as with a
        // value-type property. Any other shape, or an argument that is not a plain member, adds no
        // name.
        switch (expression.Body)
        {
            case NewExpression newExp:

                foreach (var arg in newExp.Arguments)
                {
                    if (arg is MemberExpression member)
                    {
                        names.Add(member.Member.Name);

                    }
                    else if (arg is UnaryExpression { Operand: MemberExpression convertedMember })
                    {
                        names.Add(convertedMember.Member.Name);

                    }
                }

                break;

            case MemberExpression singleMember:

                names.Add(singleMember.Member.Name);

                break;

            case UnaryExpression { Operand: MemberExpression unaryMember }:

                names.Add(unaryMember.Member.Name);

                break;
        }

        return names;
    }

    internal static BsonDocument BuildMatchStage<T>(string filterPart)
    {
        // Groups are separated by '+', and parts within a group by '|'. Example:
        // '2|Name|CNT|ab|Code|EQ|x+Status|EQ|on' gives { $and: [ { $or: [Name contains ab, Code
        // equals x] }, { $and: [Status equals on] } ] }.
        var filterGroups = filterPart.Split('+', StringSplitOptions.RemoveEmptyEntries);
        var topLevelConditions = new List<BsonDocument>();

        foreach (var group in filterGroups)
        {
            var parts = group.Split('|');

            // A leading 1 (and) or 2 (or) is read as the group operator only when the group has at
            // least four parts. Otherwise the group is and-ed and reading starts at part 0.
            var hasOperator = parts.Length >= 4 && (parts[0] == "1" || parts[0] == "2");
            var groupOperator = hasOperator ? parts[0] : "1";
            var startIndex = hasOperator ? 1 : 0;

            var groupConditions = new List<BsonDocument>();

            // Reads field, operator, value triples; a trailing incomplete triple is ignored.
            for (int i = startIndex; i + 2 < parts.Length; i += 3)
            {
                var field = parts[i];
                var conditionOp = parts[i + 1].ToUpper();
                var rawValue = parts[i + 2];

                var propInfo = GetProperty<T>(field);

                // A field that does not resolve on T is skipped without an error.
                if (propInfo == null) continue;

                var propType = propInfo.PropertyType;

                var (bsonName, value) = propInfo.GetBsonNameAndValue(rawValue);
                // Keeps the leading path segments as written and swaps the last one for the
                // element name from GetBsonNameAndValue, so 'Address.City' becomes 'Address.'
                // followed by City's stored name.
                var fieldPath = string.Join('.', field.Split('.')[..^1].Append(bsonName));

                if (propType == typeof(DateTimeOffset) || propType == typeof(DateTimeOffset?))
                {
                    // Date fields accept only GTE, GT, LTE and LT and are compared in UTC. EQ, CNT
                    // or an unparsable date adds no condition.
                    if (DateTimeOffset.TryParse(rawValue, out var dto))
                    {
                        var bsonValue = BsonValue.Create(dto.UtcDateTime);

                        BsonDocument dateCondition = conditionOp switch
                        {
                            "GTE" => new BsonDocument(fieldPath, new BsonDocument("$gte", bsonValue)),
                            "GT" => new BsonDocument(fieldPath, new BsonDocument("$gt", bsonValue)),
                            "LTE" => new BsonDocument(fieldPath, new BsonDocument("$lte", bsonValue)),
                            "LT" => new BsonDocument(fieldPath, new BsonDocument("$lt", bsonValue)),
                            _ => null
                        };

                        if (dateCondition != null)
                            groupConditions.Add(dateCondition);
                    }
                }
                else if (propType == typeof(BsonDocument))
                {
                    // BsonDocument-typed fields support only text matching: EQ is an anchored,
                    // case-insensitive regex and CNT an unanchored one. The raw value is escaped,
                    // so its regex characters match literally.
                    BsonDocument condition = conditionOp switch
                    {
                        "EQ" => new BsonDocument(fieldPath, new BsonRegularExpression($"^{Regex.Escape(rawValue)}$", "i")),
                        "CNT" => new BsonDocument(fieldPath, new BsonRegularExpression(Regex.Escape(rawValue), "i")),
                        _ => null
                    };

                    if (condition != null)
                        groupConditions.Add(condition);
                }
                else
                {
                    BsonDocument condition = conditionOp switch
                    {
                        "EQ" when value is ObjectId objectId => new BsonDocument(fieldPath, objectId),
                        "EQ" => new BsonDocument(fieldPath, new BsonRegularExpression($"^{Regex.Escape(rawValue)}$", "i")),

                        "CNT" => new BsonDocument(fieldPath, new BsonRegularExpression(Regex.Escape(rawValue), "i")),
                        _ => null
                    };

                    if (condition != null)
                        groupConditions.Add(condition);
                }
            }

            // A group with no usable condition is dropped rather than emitted as an empty $and or
            // $or.
            if (groupConditions.Count > 0)
            {
                var logicalOp = groupOperator == "1" ? "$and" : "$or";

                topLevelConditions.Add(new BsonDocument(logicalOp, new BsonArray(groupConditions)));
            }
        }

        // With no conditions at all the stage is { $match: {} }, which matches every document;
        // otherwise all groups are and-ed together.
        if (topLevelConditions.Count == 0)
            return new BsonDocument("$match", new BsonDocument());

        return new BsonDocument("$match", new BsonDocument("$and", new BsonArray(topLevelConditions)));
    }

    private static BsonDocument BuildProjectStage<T>(string resultPart)
    {
        // Example: 'Name|Address.City' projects Name and Address.City under their stored element
        // names; any name that does not resolve on T is skipped.
        var fields = resultPart.Split('|', StringSplitOptions.RemoveEmptyEntries);
        var projectionDocument = new BsonDocument();

        foreach (var field in fields)
        {
            var propType = ResolvePropertyType<T>(field);

            if (propType != null)
            {
                // The stored element name, as the match stage uses it.
                projectionDocument[string.Join('.', field.Split('.')[..^1].Append(BsonHelper.GetBsonElementName(GetProperty<T>(field))))] = 1;
            }
        }

        if (projectionDocument.ElementCount == 0)
            return new BsonDocument();

        return new BsonDocument("$project", projectionDocument);
    }

    /// <summary>
    /// Walks the dotted segments case-insensitively through the property types and returns the last
    /// segment's type, or null at the first segment that is missing.
    /// </summary>
    private static Type ResolvePropertyType<T>(string field)
    {
        var type = typeof(T);
        var parts = field.Split('.');

        foreach (var part in parts)
        {
            var prop = type.GetProperty(part, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (prop == null)
                return null;
            type = prop.PropertyType;
        }

        return type;
    }

    /// <summary>
    /// Does the same walk as ResolvePropertyType but returns the last PropertyInfo, which supplies
    /// the element name and the value conversion. Type.GetProperty with IgnoreCase throws
    /// AmbiguousMatchException if two properties differ only by case.
    /// </summary>
    private static PropertyInfo GetProperty<T>(string field)
    {
        PropertyInfo prop = null;
        var type = typeof(T);
        var parts = field.Split('.');

        foreach (var part in parts)
        {
            var currentProp = type.GetProperty(part, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);

            if (currentProp == null)
                return null;

            prop = currentProp;
            type = currentProp.PropertyType;
        }

        return prop;
    }

}
