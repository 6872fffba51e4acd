// Walks the main CoreTenant flow through the project's own registrations, with SQLite standing in
// for SQL Server: dotnet run -- <email> <password> <organisation name> <subdomain>
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using RabbitMQ.Client;
using LANBERO.Application.Interfaces.Mongo;
using LANBERO.CoreTenant.Application;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Messaging;
using LANBERO.CoreTenant.Infrastructure;
using LANBERO.CoreTenant.Infrastructure.Services;
using LANBERO.Infrastructure.Persistence.Mongo;
using LANBERO.Infrastructure.Persistence.SQL;

// Four positional arguments are needed; the exit code is 2 for wrong usage, 1 for a failed step
// and 0 for success.
if (args.Length < 4)
{
    Console.WriteLine("usage: LANBERO.Example <email> <password> <organisation name> <subdomain>");
    return 2;
}
var (email, password, organisationName, subdomain) = (args[0], args[1], args[2], args[3]);

// Defaults for this machine; environment variables override them (RabbitMQ__HostName, Jwt__Key, ...).
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Database:ConnectionString"] = "Data Source=lanbero-example.db",
        ["RabbitMQ:HostName"] = "localhost",
        ["Jwt:Key"] = "example-signing-key-of-at-least-32-bytes!",
        ["MongoDb:ConnectionString"] = "mongodb://127.0.0.1:27018",
        ["MongoDb:DatabaseName"] = "lanbero-example",
    })
    .AddEnvironmentVariables()
    .Build();

var services = new ServiceCollection()
    .AddSingleton<IConfiguration>(configuration)
    .AddLogging(b => b.AddConsole().SetMinimumLevel(LogLevel.Warning))
    .AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Program).Assembly))
    .AddCoreTenantApplication()
    .AddCoreTenantInfrastructure((_, options) => options.UseSqlite(configuration["Database:ConnectionString"]))
    .RegisterMongoServices(configuration["MongoDb:ConnectionString"]!, configuration["MongoDb:DatabaseName"]!);
// Singletons built from this provider, such as TokenService and the RabbitMQ connection, are
// shared by every step's scope.
using var provider = services.BuildServiceProvider();

// The events are read back from a queue of the example's own, as a consumer would.
provider.GetRequiredService<IRabbitMqNotificationPublisher>();
// The channel and queue are set up before any step runs, so no event the steps publish is missed;
// the exclusive, server-named queue goes away with its connection.
var channel = await provider.GetRequiredService<RabbitMqConnection>().CreateChannelAsync();
var queue = (await channel.QueueDeclareAsync(exclusive: true)).QueueName;
// Only messages sent to the identity exchange with the routing key identity.account reach this
// queue.
await channel.QueueBindAsync(queue, "identity", "identity.account");

// Each step gets a fresh DI scope, as one request would, so scoped services such as the
// repositories and the context are not shared between steps. A string result is printed as it is,
// and any other result is printed as JSON.
async Task<T> Step<T>(string name, Func<IServiceProvider, Task<T>> action)
{
    using var scope = provider.CreateScope();
    var result = await action(scope.ServiceProvider);
    Console.WriteLine($"{name}: {(result is string text ? text : JsonSerializer.Serialize(result))}");
    return result;
}

// Polls up to 50 times, 100 ms apart, which is about five seconds, before giving up. With autoAck
// each message leaves the queue as it is read, so each call returns the next event in the order
// the steps published them.
async Task<JsonElement> NextEvent()
{
    for (var i = 0; i < 50; i++)
    {
        var message = await channel.BasicGetAsync(queue, autoAck: true);
        if (message != null)
            return JsonDocument.Parse(Encoding.UTF8.GetString(message.Body.Span)).RootElement;
        await Task.Delay(100);
    }
    throw new Exception("No event arrived on identity.account");
}

try
{
    // Drops and recreates the SQLite database, so every run starts from a schema freshly built
    // from the model with no rows.
    using (var scope = provider.CreateScope())
    {
        var context = scope.ServiceProvider.GetRequiredService<DbContextBase>();
        await context.Database.EnsureDeletedAsync();
        await context.Database.EnsureCreatedAsync();
    }

    var tenant = await Step("Register tenant", sp => sp.GetRequiredService<ITenantService>()
        .RegisterTenantAsync(email, email, password, organisationName, subdomain, "Admin"));
    // The activation code is read from the activationCode field of the registration event; the
    // next two steps use it.
    var registered = await NextEvent();
    var code = registered.GetProperty("activationCode").GetString()!;
    Console.WriteLine($"Event {registered.GetProperty("eventType")}: activation code {code}");

    await Step("Activate account", sp => sp.GetRequiredService<IAccountService>().ActivateAccountAsync(code));
    // The same code that activated the account sets the first password, and a failure stops the
    // run through the catch below.
    var unlocked = await Step("Set first password", sp => sp.GetRequiredService<IAccountService>().UnlockAccountPassword(code, password));
    if (!unlocked.success) throw new Exception(unlocked.Message);
    Console.WriteLine($"Event {(await NextEvent()).GetProperty("eventType")}");

    await Step("Log in", sp => sp.GetRequiredService<IAuthService>().LoginAsync(email, password, null));

    await Step("Read profile", sp => sp.GetRequiredService<IAccountService>().GetProfileAsync(tenant.Id));

    // The password is changed and then reset back to the original one, so the final login uses the
    // password given on the command line.
    var changed = password + "-changed";
    await Step("Change password", async sp => { await sp.GetRequiredService<IAccountService>().ChangePasswordAsync(tenant.Id, password, changed); return "done"; });
    Console.WriteLine($"Event {(await NextEvent()).GetProperty("eventType")}");

    await Step("Request password reset", async sp => { await sp.GetRequiredService<IPasswordResetService>().RequestPasswordResetAsync(email); return "done"; });
    // The reset code is read from the resetCode field of the reset-request event.
    var resetCode = (await NextEvent()).GetProperty("resetCode").GetString()!;
    Console.WriteLine($"Event with reset code {resetCode}");
    await Step("Reset password", async sp => { await sp.GetRequiredService<IPasswordResetService>().ResetPasswordAsync(resetCode, password); return "done"; });
    Console.WriteLine($"Event {(await NextEvent()).GetProperty("eventType")}");

    // Only the email from the login result is printed; Auth is taken as set once the login has
    // succeeded.
    await Step("Log in again", async sp => (await sp.GetRequiredService<IAuthService>().LoginAsync(email, password, null)).Auth!.Email);

    // TokenService is resolved from the root provider, where it is a singleton, and the service
    // token it issues is validated by that same instance before its tenant_id and service_id
    // claims are printed.
    var tokens = provider.GetRequiredService<TokenService>();
    var serviceToken = tokens.GenerateServiceToken(tenant.Id.ToString(), "example");
    var principal = tokens.ValidateToken(serviceToken, out _);
    Console.WriteLine($"Service token valid for tenant {principal.FindFirst("tenant_id")?.Value}, service {principal.FindFirst("service_id")?.Value}");

    // Mongo: a few notes, then page 2 (two a page) of those numbered 2 or more.
    using (var scope = provider.CreateScope())
    {
        // The collection is emptied first, so the counts come out the same on every run.
        var notes = scope.ServiceProvider.GetRequiredService<IMongoRepository<Note>>();
        await notes.Delete(Builders<Note>.Filter.Empty);
        for (var i = 1; i <= 5; i++)
            await notes.Insert(new Note { Title = $"Note {i}", Number = i });
        // Of notes 1 to 5, the filter keeps 2 to 5, which is four notes; at two a page,
        // PaginatedList rounds 4 / 2 up to 2 total pages, so page 2 is the last one.
        var specification = new MongoGenericSpecification<Note>(Builders<Note>.Filter.Gte(n => n.Number, 2), take: 2, page: 2);
        var page = await notes.GetPaginatedList(specification.GetPipelineForPagination(), 2, 2);
        Console.WriteLine($"Mongo page {page.PageNumber} of {page.TotalPages} ({page.TotalCount} notes): {string.Join(", ", page.Items.Select(n => n.Title))}");
    }
    return 0;
}
catch (Exception ex)
{
    // Any step that throws lands here: its message is printed and the process exits with 1.
    Console.WriteLine($"Failed: {ex.Message}");
    return 1;
}

/// <summary>
/// A document stored by the example; the driver maps a property named Id to the _id field by
/// convention.
/// </summary>
public class Note
{
    public ObjectId Id { get; set; }
    public string Title { get; set; } = "";
    public int Number { get; set; }
}
