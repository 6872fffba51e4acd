/*
 * Turns a filter string into a MongoDB FilterDefinition. The string is split on [GRP], in any
 * case, into commands of the form field|operator|value, each optionally prefixed by a numeric join
 * condition. LoopCommands parses the commands into a chain of FilterCondition nodes linked through
 * SearchLink, and BuildFilterDefinition folds that chain into one filter. A blank string, or one
 * that yields no root condition, gives the empty filter, which matches every document.
 */
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using LANBERO.Domain.Common.Models;
using LANBERO.Shared.Converters;

namespace LANBERO.Infrastructure.Persistence.Mongo.Common.Extensions;
public static class MongoQueryExpressionsProvider
{
    public static FilterDefinition<T> GetExpression<T>(string filter)
    {
        if (!string.IsNullOrWhiteSpace(filter))
        {
            var commands = SplitFilterToGroups(filter);

            var condition = LoopCommands(commands);

            if (condition != null) return BuildFilterDefinition<T>(condition);
        }

        return Builders<T>.Filter.Empty;
    }

    /// <summary>
    /// Joins the chain left to right: each link is and-ed or or-ed with everything before it.
    /// </summary>
    private static FilterDefinition<T> BuildFilterDefinition<T>(FilterCondition condition)
    {
        var filter = BuildCondition<T>(condition);

        // The chain has no grouping, so a, And b, Or c gives (a & b) | c: Or never binds tighter
        // than And.
        for (var link = condition.SearchLink; link != null; link = link.SearchCondition.SearchLink)
        {
            var next = BuildCondition<T>(link.SearchCondition);

            filter = link.JoinCondition == SearchJoinCondition.Or ? filter | next : filter & next;
        }

        return filter;
    }

    /// <summary>
    /// The operators of MongoQueryParser: text equality and contains ignore case; the others
    /// compare the typed value.
    /// </summary>
    private static FilterDefinition<T> BuildCondition<T>(FilterCondition condition)
    {
        var path = condition.PropertyPath;
        // Guid values become binary in the standard GUID representation; every other value goes
        // through BsonValue.Create.
        var value = condition.PropertyValue is Guid guid ? new BsonBinaryData(guid, GuidRepresentation.Standard) : BsonValue.Create(condition.PropertyValue);

        BsonValue test = condition.RelationalOperator switch
        {
            RelationalOperator.EQ when value.IsString => new BsonRegularExpression($"^{Regex.Escape(value.AsString)}$", "i"),
            RelationalOperator.EQ => value,
            RelationalOperator.CNT => new BsonRegularExpression(Regex.Escape(value.ToString()!), "i"),
            var op => new BsonDocument($"${op.ToString().ToLowerInvariant()}", value)
        };

        return new BsonDocument(path, test);
    }

    private static string[] SplitFilterToGroups(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return [];

        return Regex.Split(filter, @"\[GRP\]", RegexOptions.IgnoreCase);
    }
    private static FilterCondition LoopCommands(string[] commands, FilterCondition parent = null, int index = 0)
    {
        // The recursion walks the commands in order and passes what CreateItem returned as the
        // next parent, so each new condition is linked onto the previous valid one.
        if (commands.Length == index) return parent;

        var searchCommand = commands[index++];

        var filter = CreateItem(searchCommand, parent);

        LoopCommands(commands, filter, index);

        // Only the outermost call has no parent, so it returns the first condition, which is the
        // head of the chain.
        return parent ?? filter;
    }
    private static FilterCondition CreateItem(string filterCommand, FilterCondition parent = null)
    {
        var items = filterCommand.Split("|", StringSplitOptions.RemoveEmptyEntries);

        var joinCond = SearchJoinCondition.And;

        // A four-part command carries a leading integer that is cast to SearchJoinCondition, and
        // int.Parse throws if that part is not numeric. Three-part commands default to And.
        if (items.Length == 4)
        {
            joinCond = (SearchJoinCondition)int.Parse(items[0]);

            items = items.Skip(1).ToArray();
        }

        // A command with any other part count is skipped and the parent is returned unchanged, so
        // the next command links to the last valid condition.
        if (items.Length != 3) return parent;

        var item = BuildFilterCondition(items);

        if (item == null) return parent;

        // A condition that has a parent is attached as that parent's link; a root condition keeps
        // the join code on itself instead.
        if (joinCond != SearchJoinCondition.None && parent != null)
        {
            parent.SearchLink = new FilterLinker
            {
                JoinCondition = joinCond,
                SearchCondition = item,
            };
        }
        else if (parent == null)
        {
            item.JoinCondition = joinCond;
        }

        return item;
    }
    private static FilterCondition BuildFilterCondition(string[] filterItems)
    {
        if (filterItems.Length != 3) return null;

        var passedPropertyName = filterItems[0];
        var passedOperation = filterItems[1];

        var passedValue = filterItems[2];

        // Enum.Parse ignores case and throws on an unknown operator name.
        // StringConverter.Default.TryConvert turns the text into a typed value, and that runtime
        // type decides how BuildCondition compares it.
        return new FilterCondition
        {
            PropertyPath = passedPropertyName,
            RelationalOperator = Enum.Parse<RelationalOperator>(passedOperation, true),
            PropertyValue = StringConverter.Default.TryConvert(passedValue)
        };
    }

}
