/*
 * Builds the tenant service stack for each test on its own in-memory SQLite connection, with the
 * shared Configuration, MediatR handlers from the test assembly, and EF set up with the static
 * counting interceptor and a 400-character string convention. The constructor opens the connection
 * before the provider is built and creates the schema once. In runs each step in a new DI scope,
 * and RegisterAsync and ReadyAsync chain such scopes to produce tenants. EventQueue reads events
 * from a local RabbitMQ broker; the other types are the event, handler, interceptor and outbox
 * mapping that the tests check.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using MediatR;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using LANBERO.CoreTenant.Application;
using LANBERO.CoreTenant.Application.DTOs;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Infrastructure;
using LANBERO.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL;

namespace LANBERO.Tests;

/// <summary>
/// The host's part, as the example does it, on a fresh in-memory SQLite database and the local
/// broker. One DbConfig for every SQLite test, since EF keeps one model per provider.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Static and shared by every host; TokenService reads Jwt:Key from it, and publishing goes to
    /// the broker on localhost.
    /// </summary>
    public static readonly IConfiguration Configuration = new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RabbitMQ:HostName"] = "localhost",
            ["Jwt:Key"] = "test-signing-key-of-at-least-32-bytes!!",
            ["MongoDb:DatabaseName"] = "lanbero-tests",
        })
        .Build();

    /// <summary>
    /// Shared by every host, so its count keeps growing across tests.
    /// </summary>
    public static readonly CountingInterceptor Interceptor = new();

    /// <summary>
    /// An in-memory SQLite database exists only while a connection to it is open, so the host keeps
    /// this one open for its whole lifetime and hands it to EF; each host gets its own empty
    /// database.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public TestHost(Action<IServiceCollection>? configure = null)
    {
        _connection.Open();
        var services = new ServiceCollection()
            .AddSingleton(Configuration)
            .AddLogging()
            .AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(TestHost).Assembly))
            .AddCoreTenantApplication()
            .AddCoreTenantInfrastructure((cfg, options) =>
            {
                cfg.AddAssemblies(typeof(TestHost).Assembly);
                cfg.AddInterceptors(Interceptor);
                // Every string property gets a maximum length of 400 unless configured otherwise.
                cfg.SetConfigurationBuilder(c => c.Properties<string>().HaveMaxLength(400));
                options.UseSqlite(_connection);
            });
        // Runs after the default registrations, so a test can add services (such as another
        // interceptor) before the provider is built.
        configure?.Invoke(services);
        Provider = services.BuildServiceProvider();
        using var scope = Provider.CreateScope();
        // EnsureCreated builds the schema from the model in a throwaway scope; the tables remain
        // because the connection stays open.
        scope.ServiceProvider.GetRequiredService<DbContextBase>().Database.EnsureCreated();
    }

    public ServiceProvider Provider { get; }

    /// <summary>
    /// Runs the action in a scope of its own, as one request would.
    /// </summary>
    public async Task<T> In<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Provider.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Wraps the action to return 0 so that both overloads share one scope method.
    /// </summary>
    public Task In(Func<IServiceProvider, Task> action) => In(async sp => { await action(sp); return 0; });

    /// <summary>
    /// Registers a tenant and returns it with its activation code, read from the store.
    /// </summary>
    public async Task<(TenantDto Tenant, string Code)> RegisterAsync(string email, string subdomain, string password = "Secret#1")
    {
        // Registers the user with the name "Name", the organisation "Org " plus the subdomain, and
        // the role "Admin".
        var tenant = await In(sp => sp.GetRequiredService<ITenantService>().RegisterTenantAsync(email, "Name", password, "Org " + subdomain, subdomain, "Admin"));
        var user = await In(sp => sp.GetRequiredService<IUserRepository>().GetByEmailAsync(email));
        // The activation code is read from the stored account because registration returns only
        // the tenant.
        return (tenant, user.UserAccount.ActivationCode);
    }

    /// <summary>
    /// A tenant that is activated and has set its first password, so it can log in.
    /// </summary>
    public async Task<TenantDto> ReadyAsync(string email, string subdomain, string password = "Secret#1")
    {
        var (tenant, code) = await RegisterAsync(email, subdomain, password);
        // Activation and then the first password, both using the same code, each in a scope of its
        // own.
        await In(sp => sp.GetRequiredService<IAccountService>().ActivateAccountAsync(code));
        await In(sp => sp.GetRequiredService<IAccountService>().UnlockAccountPassword(code, password));
        return tenant;
    }

    public void Dispose()
    {
        // The provider is disposed before the connection, so the database is still open while the
        // provider's services are released.
        Provider.Dispose();
        _connection.Dispose();
    }
}

/// <summary>
/// A queue of the test's own on exchange identity, key identity.account.
/// </summary>
public sealed class EventQueue : IAsyncDisposable
{
    private IConnection _connection = null!;
    private IChannel _channel = null!;
    private string _queue = null!;

    public static async Task<EventQueue> BindAsync()
    {
        var events = new EventQueue();
        events._connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
        events._channel = await events._connection.CreateChannelAsync();
        await events._channel.ExchangeDeclareAsync("identity", "topic", durable: true);
        // A server-named exclusive queue, so each EventQueue gets only what is routed while it is
        // bound.
        events._queue = (await events._channel.QueueDeclareAsync(exclusive: true)).QueueName;
        await events._channel.QueueBindAsync(events._queue, "identity", "identity.account");
        return events;
    }

    /// <summary>
    /// The next event of the given type about the given email; other tests' events are skipped.
    /// </summary>
    public async Task<JsonElement> NextAsync(string eventType, string email)
    {
        // Polls up to 100 times, waiting 100 ms after each empty read, so about ten seconds of
        // silence leads to TimeoutException; non-matching messages are consumed without waiting.
        for (var i = 0; i < 100; i++)
        {
            // autoAck removes each message as it is read, so a skipped event is not seen again.
            var message = await _channel.BasicGetAsync(_queue, autoAck: true);
            if (message == null)
            {
                await Task.Delay(100);
                continue;
            }
            // The body is parsed as UTF-8 JSON and matched on the camelCase eventType and
            // userEmail properties.
            var json = JsonDocument.Parse(Encoding.UTF8.GetString(message.Body.Span)).RootElement;
            if (json.TryGetProperty("eventType", out var type) && type.GetString() == eventType
                && json.TryGetProperty("userEmail", out var to) && to.GetString() == email)
                return json;
        }
        throw new TimeoutException($"No {eventType} for {email}");
    }

    public async ValueTask DisposeAsync()
    {
        await _channel.DisposeAsync();
        await _connection.DisposeAsync();
    }
}

public class TestEvent(string name) : DomainEvent
{
    public string Name { get; } = name;
}

public class TestEventHandler : INotificationHandler<TestEvent>
{
    /// <summary>
    /// Static, so assertions can read it after the host's scopes end; tests look for their own
    /// unique names.
    /// </summary>
    public static readonly ConcurrentBag<string> Handled = [];

    public Task Handle(TestEvent notification, CancellationToken cancellationToken)
    {
        Handled.Add(notification.Name);
        return Task.CompletedTask;
    }
}

public class CountingInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// A public field so that Interlocked can increment it by reference.
    /// </summary>
    public int Saves;

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        // Counts only asynchronous saves; a synchronous SaveChanges does not go through this
        // override.
        Interlocked.Increment(ref Saves);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }
}

public class OutBoxConfiguration : IEntityTypeConfiguration<IntegrationOutBox>
{
    /// <summary>
    /// Maps IntegrationOutBox to the table "OutBox".
    /// </summary>
    public void Configure(EntityTypeBuilder<IntegrationOutBox> builder) => builder.ToTable("OutBox");
}
