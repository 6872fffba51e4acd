// Part of the MongoDB stand-in (see Program.cs): the documents in memory, filters and pipelines.
using MongoDB.Bson;

namespace MongoStandIn;

/// <summary>
/// Collections per database, read and written under one lock.
/// </summary>
public sealed class Store
{
    private readonly Dictionary<string, List<BsonDocument>> _collections = [];
    private readonly Lock _lock = new();

    private List<BsonDocument> Collection(string database, string name)
    {
        var key = $"{database}.{name}";
        if (!_collections.TryGetValue(key, out var documents))
            _collections[key] = documents = [];
        return documents;
    }

    public int Insert(string database, string collection, BsonArray documents)
    {
        lock (_lock)
        {
            foreach (BsonDocument document in documents)
            {
                if (!document.Contains("_id"))
                    document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                // A document whose _id is already stored is added anyway, whereas MongoDB's unique
                // _id index refuses it with a duplicate key error.
                Collection(database, collection).Add(document.DeepClone().AsBsonDocument);
            }
            return documents.Count;
        }
    }

    public List<BsonDocument> Find(string database, string collection, BsonDocument filter, int skip, int limit)
    {
        lock (_lock)
        {
            var found = Collection(database, collection).Where(d => Filters.Matches(d, filter)).Skip(skip);
            return [.. (limit > 0 ? found.Take(limit) : found).Select(d => d.DeepClone().AsBsonDocument)];
        }
    }

    /// <summary>
    /// Each update sets fields ($set) or replaces the document, keeping its _id.
    /// </summary>
    public BsonDocument Update(string database, string collection, BsonArray updates)
    {
        var (matched, modified) = (0, 0);
        lock (_lock)
        {
            foreach (BsonDocument update in updates)
            {
                var targets = Collection(database, collection).Where(d => Filters.Matches(d, update["q"].AsBsonDocument));
                // The upsert flag is never read, so an update matching nothing inserts nothing,
                // whereas MongoDB inserts a document when upsert is true.
                foreach (var document in update.GetValue("multi", false).ToBoolean() ? targets.ToList() : targets.Take(1).ToList())
                {
                    var before = document.DeepClone();
                    Apply(document, update["u"].AsBsonDocument);
                    matched++;
                    if (!document.Equals(before)) modified++;
                }
            }
        }
        return new BsonDocument { { "n", matched }, { "nModified", modified }, { "ok", 1.0 } };
    }

    private static void Apply(BsonDocument document, BsonDocument update)
    {
        if (update.ElementCount > 0 && !update.GetElement(0).Name.StartsWith('$'))
        {
            var id = document["_id"];
            document.Clear();
            document.Add("_id", id).AddRange(update.Where(e => e.Name != "_id"));
            return;
        }
        foreach (var operation in update)
        {
            // Only $set is applied here and any other operator, such as $inc or $unset, throws,
            // while MongoDB supports them.
            if (operation.Name != "$set")
                throw new NotSupportedException($"update operator {operation.Name}");
            foreach (var field in operation.Value.AsBsonDocument)
                Filters.Set(document, field.Name, field.Value);
        }
    }

    /// <summary>
    /// Each delete removes its first match (limit 1) or all of them (limit 0).
    /// </summary>
    public int Delete(string database, string collection, BsonArray deletes)
    {
        var removed = 0;
        lock (_lock)
        {
            var documents = Collection(database, collection);
            foreach (BsonDocument delete in deletes)
            {
                var matches = documents.Where(d => Filters.Matches(d, delete["q"].AsBsonDocument)).ToList();
                foreach (var document in delete["limit"].ToInt32() == 1 ? matches.Take(1) : matches)
                {
                    documents.Remove(document);
                    removed++;
                }
            }
        }
        return removed;
    }

    public List<BsonDocument> Aggregate(string database, string collection, BsonArray pipeline)
    {
        List<BsonDocument> documents;
        lock (_lock)
            documents = [.. Collection(database, collection).Select(d => d.DeepClone().AsBsonDocument)];
        return Pipelines.Run(documents, pipeline);
    }
}

/// <summary>
/// Aggregation stages: $match, $skip, $limit, $project, $facet, $count and a $group that sums.
/// </summary>
public static class Pipelines
{
    public static List<BsonDocument> Run(List<BsonDocument> documents, BsonArray pipeline)
    {
        foreach (BsonDocument stage in pipeline)
        {
            var spec = stage[0];
            // Only seven stage names are handled and any other throws, whereas MongoDB also runs
            // stages such as $sort, $lookup and $unwind.
            documents = stage.GetElement(0).Name switch
            {
                "$match" => [.. documents.Where(d => Filters.Matches(d, spec.AsBsonDocument))],
                "$skip" => [.. documents.Skip(spec.ToInt32())],
                "$limit" => [.. documents.Take(spec.ToInt32())],
                "$project" => [.. documents.Select(d => Project(d, spec.AsBsonDocument))],
                "$facet" => [new BsonDocument(spec.AsBsonDocument.Select(f => new BsonElement(f.Name, new BsonArray(Run(documents, f.Value.AsBsonArray)))))],
                "$count" => documents.Count == 0 ? [] : [new BsonDocument(spec.AsString, documents.Count)],
                "$group" => Group(documents, spec.AsBsonDocument),
                var name => throw new NotSupportedException($"stage {name}")
            };
        }
        return documents;
    }

    private static BsonDocument Project(BsonDocument document, BsonDocument spec)
    {
        var including = spec.Any(e => e.Name != "_id" && e.Value.ToBoolean());
        var result = including ? new BsonDocument() : document.DeepClone().AsBsonDocument;
        if (including && document.Contains("_id"))
            result["_id"] = document["_id"];
        foreach (var field in spec)
        {
            if (field.Name == "_id" ? !field.Value.ToBoolean() : !including)
                result.Remove(field.Name);
            else if (field.Name != "_id" && Filters.Lookup(document, field.Name) is { } value)
                Filters.Set(result, field.Name, value);
        }
        return result;
    }

    private static List<BsonDocument> Group(List<BsonDocument> documents, BsonDocument spec)
    {
        var groups = new List<BsonDocument>();
        foreach (var group in documents.GroupBy(d => Evaluate(d, spec["_id"])))
        {
            var result = new BsonDocument("_id", group.Key);
            foreach (var field in spec.Where(e => e.Name != "_id"))
            {
                var sum = field.Value.AsBsonDocument.GetElement(0);
                // Only $sum is accepted as an accumulator; MongoDB also offers $avg, $min, $max
                // and others.
                if (sum.Name != "$sum") throw new NotSupportedException($"accumulator {sum.Name}");
                var total = group.Sum(d => Evaluate(d, sum.Value) is { IsNumeric: true } n ? n.ToDecimal() : 0);
                // An integral total up to int.MaxValue comes back as an int32 and a larger or
                // fractional one as a double, whatever the summed types, whereas MongoDB keeps a
                // sum of doubles as a double and widens an int32 overflow to int64.
                result[field.Name] = total == decimal.Truncate(total) && total <= int.MaxValue ? (BsonValue)(int)total : (double)total;
            }
            groups.Add(result);
        }
        return groups;
    }

    private static BsonValue Evaluate(BsonDocument document, BsonValue expression) =>
        expression is BsonString { Value: var path } && path.StartsWith('$')
            ? Filters.Lookup(document, path[1..]) ?? BsonNull.Value
            : expression;
}

/// <summary>
/// Query filters: equality on dotted paths, $and, $or, $regex, $eq, $gt, $gte, $lt and $lte.
/// </summary>
public static class Filters
{
    public static bool Matches(BsonDocument document, BsonDocument filter) => filter.All(element => element.Name switch
    {
        "$and" => element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)),
        "$or" => element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
        _ => MatchesField(Lookup(document, element.Name), element.Value)
    });

    private static bool MatchesField(BsonValue? value, BsonValue condition)
    {
        if (condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$'))
            return operators.All(o => MatchesOperator(value, o.Name, o.Value, operators));
        if (condition is BsonRegularExpression regex)
            return Candidates(value).Any(v => v.IsString && regex.ToRegex().IsMatch(v.AsString));
        if (condition.IsBsonNull)
            return value is null || value.IsBsonNull;
        return Candidates(value).Any(v => Compare(v, condition) == 0 || v.Equals(condition));
    }

    /// <summary>
    /// Any query operator outside this list, such as $in, $ne or $exists, throws, though MongoDB
    /// supports them.
    /// </summary>
    private static bool MatchesOperator(BsonValue? value, string name, BsonValue operand, BsonDocument operators) => name switch
    {
        "$eq" => MatchesField(value, operand),
        "$regex" => MatchesField(value, operand as BsonRegularExpression ?? new BsonRegularExpression(operand.AsString, operators.GetValue("$options", "").AsString)),
        "$options" => true,
        "$gt" => Candidates(value).Any(v => Compare(v, operand) > 0),
        "$gte" => Candidates(value).Any(v => Compare(v, operand) >= 0),
        "$lt" => Candidates(value).Any(v => Compare(v, operand) < 0),
        "$lte" => Candidates(value).Any(v => Compare(v, operand) <= 0),
        _ => throw new NotSupportedException($"query operator {name}")
    };

    /// <summary>
    /// Values of different kinds do not compare (null), as in MongoDB's type brackets.
    /// </summary>
    private static int? Compare(BsonValue left, BsonValue right)
    {
        if (left.IsNumeric && right.IsNumeric) return left.ToDecimal().CompareTo(right.ToDecimal());
        return left.BsonType == right.BsonType ? left.CompareTo(right) : null;
    }

    private static IEnumerable<BsonValue> Candidates(BsonValue? value) =>
        value is BsonArray array ? array.Append(array) : value is null ? [] : [value];

    /// <summary>
    /// The value at a dotted path; through an array, the values of its documents.
    /// </summary>
    public static BsonValue? Lookup(BsonValue? value, string path)
    {
        foreach (var part in path.Split('.'))
        {
            value = value switch
            {
                BsonDocument document => document.TryGetValue(part, out var child) ? child : null,
                BsonArray array => new BsonArray(array.OfType<BsonDocument>().Select(d => Lookup(d, part)).OfType<BsonValue>()),
                _ => null
            };
        }
        return value;
    }

    public static void Set(BsonDocument document, string path, BsonValue value)
    {
        var parts = path.Split('.');
        foreach (var part in parts[..^1])
        {
            if (!document.TryGetValue(part, out var child) || child is not BsonDocument)
                document[part] = child = new BsonDocument();
            document = child.AsBsonDocument;
        }
        document[parts[^1]] = value;
    }
}
