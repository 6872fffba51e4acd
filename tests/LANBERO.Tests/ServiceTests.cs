/*
 * Tests the tenant infrastructure services that TestHost wires up: JWT service tokens, the
 * subscription repository, RabbitMQ publishing and the console email service. The token and broker
 * tests resolve services from the host's root provider, while the subscription test works in
 * separate scopes so each read goes to the database. The broker test needs a RabbitMQ server on
 * localhost and reads the published message back through EventQueue.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.CoreTenant.Domain.Messaging;
using LANBERO.CoreTenant.Infrastructure.Services;

namespace LANBERO.Tests;

public class ServiceTests
{
    [Fact]
    public void Service_tokens_validate_until_revoked_and_only_with_the_same_key()
    {
        using var host = new TestHost();
        var tokens = host.Provider.GetRequiredService<TokenService>();

        // The token carries type "service" and the tenant and service ids as claims, which are
        // read back from the validated principal.
        var token = tokens.GenerateServiceToken("tenant-1", "billing");
        var principal = tokens.ValidateToken(token, out var validated);
        Assert.Equal(["service", "tenant-1", "billing"], new[] { "type", "tenant_id", "service_id" }.Select(t => principal.FindFirst(t)!.Value));

        // Revocation goes by the validated token's Id: the same token is refused afterwards, while
        // a fresh token for the same tenant and service still validates.
        tokens.RevokeToken(validated.Id);
        Assert.Throws<SecurityTokenException>(() => tokens.ValidateToken(token, out _));
        Assert.NotNull(tokens.ValidateToken(tokens.GenerateServiceToken("tenant-1", "billing"), out _));

        // A TokenService with a different Jwt:Key signs tokens that the first service rejects with
        // SecurityTokenSignatureKeyNotFoundException.
        var foreign = new TokenService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Jwt:Key"] = "another-signing-key-of-32-bytes-or-more" }).Build());
        Assert.Throws<SecurityTokenSignatureKeyNotFoundException>(() => tokens.ValidateToken(foreign.GenerateServiceToken("tenant-1", "billing"), out _));
    }

    [Fact]
    public async Task Subscriptions_keep_plans_and_a_tenants_active_subscription()
    {
        using var host = new TestHost();
        var (tenant, _) = await host.RegisterAsync("a@example.com", "a");
        var basic = new SubscriptionPlan("Basic", 9.99m);
        await host.In(async sp =>
        {
            var subscriptions = sp.GetRequiredService<ISubscriptionRepository>();
            await subscriptions.AddPlanAsync(basic);
            await subscriptions.AddSubscriptionAsync(new Subscription(tenant.Id, basic.Id));
            await sp.GetRequiredService<ISqlUnitOfWork>().SaveChangesAsync();
        });

        await host.In(async sp =>
        {
            var subscriptions = sp.GetRequiredService<ISubscriptionRepository>();
            Assert.Equal(9.99m, (await subscriptions.GetPlanByIdAsync(basic.Id))!.Price);
            Assert.Equal("Basic", Assert.Single(await subscriptions.GetAllPlansAsync()).Name);
            // The tenant's active subscription comes back with its Plan loaded.
            var active = (await subscriptions.GetSubscriptionByTenantIdAsync(tenant.Id))!;
            Assert.Equal("Basic", active.Plan.Name);
            // After cancelling and saving, the active lookup returns null, but the row remains
            // with EndDate set, as read through the generic repository.
            active.Cancel();
            await sp.GetRequiredService<ISqlUnitOfWork>().SaveChangesAsync();
        });

        Assert.Null(await host.In(sp => sp.GetRequiredService<ISubscriptionRepository>().GetSubscriptionByTenantIdAsync(tenant.Id)));
        var cancelled = await host.In(sp => sp.GetRequiredService<ISqlUnitOfWork>().GetRepository<Subscription>().FirstAsync(s => s.TenantId == tenant.Id));
        Assert.NotNull(cancelled!.EndDate);
    }

    [Fact]
    public async Task EventBus_publishes_camel_case_json_to_the_broker()
    {
        using var host = new TestHost();
        // The queue is bound before publishing, because a message published earlier would not be
        // routed to it.
        await using var events = await EventQueue.BindAsync();
        var email = $"{Guid.NewGuid()}@example.com";

        // The message is an anonymous object with PascalCase members; the test reads it back under
        // the camelCase name tenantId.
        await host.Provider.GetRequiredService<IRabbitMqNotificationPublisher>().PublishAsync(new MessagingContext
        {
            Exchange = "identity",
            RoutingKey = "identity.account",
            Message = new { EventType = "Test.v1", UserEmail = email, TenantId = 5 },
        });

        // NextAsync skips anything whose eventType or userEmail differ, so the unique email keeps
        // other tests' messages out.
        Assert.Equal(5, (await events.NextAsync("Test.v1", email)).GetProperty("tenantId").GetInt32());
        Assert.True(host.Provider.GetRequiredService<RabbitMqConnection>().IsConnected);
    }

    [Fact]
    public async Task EmailService_writes_the_message_to_the_console()
    {
        using var host = new TestHost();
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is redirected only for the call and restored in finally, even if sending
        // throws.
        Console.SetOut(output);
        try
        {
            await host.In(sp => sp.GetRequiredService<IEmailService>().SendEmailAsync("a@example.com", "Hello", "Body"));
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Sending email to a@example.com: Hello - Body", output.ToString());
    }
}
