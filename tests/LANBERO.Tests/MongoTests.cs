using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using LANBERO.Application.Interfaces.Mongo;
using LANBERO.Domain.Entities.MongoDb;
using LANBERO.Infrastructure.Persistence.Mongo;
using LANBERO.Infrastructure.Persistence.Mongo.Common.Extensions;
using LANBERO.Infrastructure.Persistence.Mongo.Helpers;

namespace LANBERO.Tests;

public class Item
{
    /// <summary>
    /// Id is a string in C# but stored as an ObjectId, and a new item gets a fresh one unless it is
    /// set.
    /// </summary>
    [BsonId, BsonRepresentation(BsonType.ObjectId)]
    public string Id { get; set; } = ObjectId.GenerateNewId().ToString();
    [BsonElement("name")]
    public string Name { get; set; } = "";
    public int Stock { get; set; }
    [BsonRepresentation(BsonType.DateTime)]
    public DateTimeOffset Added { get; set; }
    [BsonRepresentation(BsonType.ObjectId)]
    public string CategoryId { get; set; } = ObjectId.Empty.ToString();
    public int? Shelf { get; set; }
    public Place? Customer { get; set; }
}

public class Place
{
    [BsonElement("city")]
    public string City { get; set; } = "";
}

public class ItemName
{
    [BsonId, BsonRepresentation(BsonType.ObjectId)]
    public string Id { get; set; } = "";
    [BsonElement("name")]
    public string Name { get; set; } = "";
}

public class MongoTests
{
    private static readonly Lazy<MongoStandIn.Server> StandIn = new(() =>
    {
        var server = new MongoStandIn.Server(IPAddress.Loopback, 0);
        server.Start();
        return server;
    });

    private static readonly string[] Names = ["apple", "Banana", "cherry", "date", "elderberry"];

    /// <summary>
    /// RegisterMongoServices on the stand-in, with a database of the test's own holding five items.
    /// </summary>
    private static async Task<ServiceProvider> HostAsync()
    {
        var database = $"db{Guid.NewGuid():N}";
        var provider = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["MongoDb:DatabaseName"] = database }).Build())
            .RegisterMongoServices($"mongodb://127.0.0.1:{StandIn.Value.Port}", database)
            .BuildServiceProvider();
        var items = provider.GetRequiredService<IMongoRepository<Item>>();
        // Item i gets Stock i + 1 and Added on day i + 1 of January 2024, so apple has Stock 1 and
        // 1 January, elderberry Stock 5 and 5 January.
        for (var i = 0; i < Names.Length; i++)
            await items.Insert(new Item { Name = Names[i], Stock = i + 1, Added = new DateTimeOffset(2024, 1, i + 1, 0, 0, 0, TimeSpan.Zero) });
        return provider;
    }

    private static List<string> NamesOf(IEnumerable<Item> items) => [.. items.Select(i => i.Name)];

    [Fact]
    public async Task Repository_and_unit_of_work_read_and_write_documents()
    {
        using var provider = await HostAsync();
        using var scope = provider.CreateScope();
        var unitOfWork = scope.ServiceProvider.GetRequiredService<IMongoUnitOfWork>();
        var items = unitOfWork.GetRepository<Item>();
        // Asking with the type name returns the same repository instance, and a different
        // collection name gives a different one.
        Assert.Same(items, unitOfWork.GetRepository<Item>(nameof(Item)));
        Assert.NotSame(items, unitOfWork.GetRepository<Item>("archive"));

        // The session is disposed without a commit, yet the count of six below shows that fig is
        // kept.
        using (var session = await unitOfWork.BeginTransactionAsync())
            await items.Insert(new Item { Name = "fig", Stock = 6 }, session);
        var filter = Builders<Item>.Filter;
        Assert.Equal(6, (await items.Find(filter.Eq(i => i.Name, "fig"))).Stock);
        Assert.Null(await items.Find(filter.Eq(i => i.Name, "none")));
        Assert.Equal(6, await items.Count(filter.Empty));
        Assert.Equal(3, await items.Count(filter.Gt(i => i.Stock, 3)));
        // Stock of at least 2 gives Banana, cherry, date, elderberry and fig; arguments 1 and 2
        // skip one and take two, leaving cherry and date, and 2 and 1 leave date.
        Assert.Equal(["cherry", "date"], NamesOf(await items.FindAll(filter.Gte(i => i.Stock, 2), 1, 2)));
        Assert.Equal(["date"], NamesOf(await items.FindAll(filter.Gte(i => i.Stock, 2), 2, 1, CancellationToken.None)));
        Assert.Equal(6, (await items.FindAll()).Count);

        // Only the first match, apple, gets Stock 10; Banana keeps 2, as the next line shows.
        await items.Update(filter.Lt(i => i.Stock, 3), Builders<Item>.Update.Set(i => i.Stock, 10));
        Assert.Equal(["Banana"], NamesOf(await items.FindAll(filter.Eq(i => i.Stock, 2))));
        // Delete removes every match, elderberry (5), fig (6) and apple (now 10), leaving three.
        await items.Delete(filter.Gte(i => i.Stock, 5));
        Assert.Equal(["Banana", "cherry", "date"], NamesOf(await items.FindAll()));
        Assert.Equal(3, await items.GetCollection().CountDocumentsAsync(filter.Empty));
        Assert.Equal(0, await unitOfWork.GetDatabase.GetCollection<Item>("archive").CountDocumentsAsync(filter.Empty));
    }

    [Fact]
    public async Task Specification_pipelines_page_and_facet_through_the_repository()
    {
        using var provider = await HostAsync();
        var items = provider.GetRequiredService<IMongoRepository<Item>>();
        var atLeastTwo = Builders<Item>.Filter.Gte(i => i.Stock, 2);

        // The two numbers read as page size and then page number: size 2, page 2 gives the third
        // and fourth of Banana, cherry, date and elderberry, and page 1 gives the first two.
        Assert.Equal(["date", "elderberry"], NamesOf(await items.Find(new MongoGenericSpecification<Item>(atLeastTwo, 2, 2).GetPipeline())));
        Assert.Equal(["Banana", "cherry"], NamesOf(await items.Find(new MongoGenericSpecification<Item>(atLeastTwo, 2, 1).GetPipeline())));

        // Page 2 of size 3 holds only elderberry; four matches make ceil(4 / 3) = 2 pages.
        var page = await items.GetPaginatedList(new MongoGenericSpecification<Item>(atLeastTwo, 3, 2).GetPipelineForPagination(), 2, 3);
        Assert.Equal(["elderberry"], NamesOf(page.Items));
        Assert.Equal((4, 2, 2), (page.TotalCount, page.TotalPages, page.PageNumber));
        var none = await items.GetPaginatedList(new MongoGenericSpecification<Item>(Builders<Item>.Filter.Gt(i => i.Stock, 9)).GetPipelineForPagination(), 1, 3);
        Assert.Equal((0, 0), (none.Items.Count, none.TotalCount));

        var text = new MongoGenericSpecification<Item>("2|name|CNT|an|name|EQ|DATE", 1, 2);
        text.AppendPreMatchPipeline(new BsonDocument("$match", new BsonDocument("Stock", new BsonDocument("$lt", 5))));
        text.AppendPipeline(new BsonDocument("$project", new BsonDocument("data", 1)));
        var names = await items.GetPaginatedList(text.GetPipelineForPagination<ItemName>(new BsonDocument("$project", new BsonDocument("name", 1))), 2, 1);
        Assert.Equal(["date"], names.Items.Select(i => i.Name));
        Assert.Equal(0, names.TotalCount);

        // As switches the output to BsonDocument, so the stored element name name is visible.
        var bson = await items.Find(new MongoGenericSpecification<Item>(atLeastTwo, 1).GetPipeline().As<Item, Item, BsonDocument>());
        Assert.Equal("Banana", Assert.Single(bson)["name"]);
        Assert.Throws<Exception>(() => new MongoGenericSpecification<Item>("name|EQ|apple").GetPipelineForPagination());
    }

    [Fact]
    public async Task Parser_builds_and_or_groups_dates_object_ids_nested_fields_and_paging()
    {
        using var provider = await HostAsync();
        var items = provider.GetRequiredService<IMongoRepository<Item>>();
        var category = ObjectId.GenerateNewId();
        await items.Insert(new Item { Name = "grape", Stock = 7, Added = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero), CategoryId = category.ToString(), Customer = new() { City = "Lima" } });
        await items.Insert(new Item { Name = "kiwi", Customer = new() { City = "Lima" } });
        // Three extra items: grape with a category and a 2025 date, and kiwi and lime with only a
        // name and a customer city.
        await items.Insert(new Item { Name = "lime", Customer = new() { City = "Quito" } });

        async Task<List<string>> Run(PipelineDefinition<Item, Item> pipeline) => NamesOf(await items.Find(pipeline));
        // Each condition suffices on its own: APPLE matches apple regardless of case, an is
        // contained in Banana, and the property name Name reaches the name element to match date.
        Assert.Equal(["apple", "Banana", "date"], await Run(MongoQueryParser.BuildPipeline<Item>("2|name|EQ|APPLE|name|CNT|an|Name|EQ|date", "")));
        // No name contains an a followed by a dot, so the dot is matched literally rather than as
        // any character.
        Assert.Empty(await Run(MongoQueryParser.BuildPipeline<Item>("name|CNT|a.", "")));
        // The first group needs an a in the name and Added from 2 January up to but not including
        // 4 January, which only Banana meets; date, added on the 4th, fails LT.
        Assert.Equal(["Banana"], await Run(MongoQueryParser.BuildPipeline<Item>("1|name|CNT|a|Added|GTE|2024-01-02|Added|LT|2024-01-04+2|name|CNT|n|name|EQ|x", "")));
        Assert.Equal(["grape"], await Run(MongoQueryParser.BuildPipeline<Item>($"CategoryId|EQ|{category}", "")));
        // The unknown field leaves all eight items, and page 2 of size 2 gives the third and
        // fourth in name order, cherry and date.
        Assert.Equal(["cherry", "date"], await Run(MongoQueryParser.BuildPipeline<Item>("unknown|EQ|x", "name|Stock|missing").SetPaging(2, 2)));
        // The dotted path reaches the city in the Customer subdocument, and lima matches Lima
        // regardless of case.
        Assert.Equal(["grape", "kiwi"], await Run(new MongoGenericSpecification<Item>("Customer.City|EQ|lima").GetPipeline()));

        var projected = await items.Find(MongoQueryParser.BuildPipeline<Item>("name|EQ|apple", "Name|stock").As<Item, Item, BsonDocument>());
        // Name and stock are resolved to the stored names name and Stock, and _id is kept.
        Assert.Equal(["_id", "name", "Stock"], Assert.Single(projected).Names);

        var nested = MongoQueryParser.BuildPipeline<Item>("name|EQ|apple", "").AddNestedProjection<Item, Item>("Category", c => new { c.Name, c.Stock });
        var stages = nested.Render(new RenderArgs<Item>(BsonSerializer.SerializerRegistry.GetSerializer<Item>(), BsonSerializer.SerializerRegistry)).Documents;
        Assert.Equal(["$match", "$lookup", "$unwind", "$project"], stages.Select(s => s.GetElement(0).Name));
        Assert.Equal(new BsonDocument { { "Category.Name", 1 }, { "Category.Stock", 1 }, { "_id", 1 } }, stages[3]["$project"]);

        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Console output is captured and restored in finally, even if logging throws.
        try { nested.LogToConsole(); } finally { Console.SetOut(console); }
        Assert.Contains("Rendered Pipeline:", output.ToString());
        Assert.Contains("\"$lookup\"", output.ToString());
    }

    [Fact]
    public async Task Filter_text_expressions_join_conditions_left_to_right()
    {
        using var provider = await HostAsync();
        var items = provider.GetRequiredService<IMongoRepository<Item>>();

        async Task<List<string>> Run(string filter) => NamesOf(await items.FindAll(MongoQueryExpressionsProvider.GetExpression<Item>(filter)));
        Assert.Equal(["apple"], await Run("name|EQ|APPLE"));
        // Read left to right, a 1 after [GRP] joins with AND: Stock from 2 to 3 gives Banana and
        // cherry.
        Assert.Equal(["Banana", "cherry"], await Run("Stock|GTE|2[GRP]1|Stock|LTE|3"));
        // With 2 as OR, Stock below 3 (apple, Banana) or a name containing err (cherry,
        // elderberry) is taken first, then AND Stock above 1 drops apple.
        Assert.Equal(["Banana", "cherry", "elderberry"], await Run("Stock|LT|3[GRP]2|name|CNT|err[GRP]1|Stock|GT|1"));
        Assert.Equal(["date"], await Run("Stock|EQ|4"));
        Assert.Empty(await Run("name|CNT|a."));
        Assert.Equal(5, (await Run(" ")).Count);
    }

    [Fact]
    public async Task Update_builder_sets_simple_properties_but_not_the_id_or_exclusions()
    {
        using var provider = await HostAsync();
        var items = provider.GetRequiredService<IMongoRepository<Item>>();
        var apple = await items.Find(Builders<Item>.Filter.Eq(i => i.Name, "apple"));
        var category = ObjectId.GenerateNewId().ToString();
        var changed = new Item { Id = ObjectId.GenerateNewId().ToString(), Name = "APPLE", Stock = 50, CategoryId = category, Shelf = 3 };

        // The update leaves out Id and the excluded stock, which matches the Stock property
        // despite the case, and writes the other properties checked below.
        await items.Update(Builders<Item>.Filter.Eq(i => i.Id, apple.Id), MongoUpdateHelper.BuildUpdateDefinition(changed, "stock"));

        var stored = await items.GetCollection().Find(Builders<Item>.Filter.Eq(i => i.Id, apple.Id)).As<BsonDocument>().SingleAsync();
        // Stock stays 1 from the seeded apple, while name and Shelf take the new values.
        Assert.Equal(("APPLE", 1, 3), (stored["name"].AsString, stored["Stock"].AsInt32, stored["Shelf"].AsInt32));
        Assert.Equal(ObjectId.Parse(category), stored["CategoryId"].AsObjectId);
        // The unset Added of changed was written too: its default date is stored as
        // DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, stored["Added"].ToUniversalTime());
        Assert.Equal(("name", "x"), BsonHelper.GetBsonNameAndValue(typeof(Item).GetProperty(nameof(Item.Name))!, "x"));
        Assert.Equal(ObjectId.Parse(category), BsonHelper.ConvertValueIfNeeded(typeof(Item).GetProperty(nameof(Item.CategoryId))!, category));
        // A string that is not an ObjectId is returned unchanged.
        Assert.Equal("bad", BsonHelper.ConvertValueIfNeeded(typeof(Item).GetProperty(nameof(Item.CategoryId))!, "bad"));
    }
}
