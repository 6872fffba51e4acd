/*
 * Builds a service provider with the CoreTenant infrastructure on SQL Server and checks, from the
 * compiled migrations and model alone, that an InitialCreate migration exists and that the model
 * has no changes beyond the latest migration snapshot.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LANBERO.CoreTenant.Infrastructure;
using LANBERO.Infrastructure.Persistence.SQL;

namespace LANBERO.Tests;

public class MigrationTests
{
    [Fact]
    public void CoreTenant_context_on_SQL_Server_holds_InitialCreate_with_no_pending_model_changes()
    {
        // No SQL Server here: nothing below opens the connection.
        using var provider = new ServiceCollection()
            .AddSingleton(TestHost.Configuration)
            .AddLogging()
            .AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(TestHost).Assembly))
            .AddCoreTenantInfrastructure((_, options) => options.UseSqlServer(
                "Server=127.0.0.1,1433;Database=LANBERO;User Id=app_user;Password=unused;TrustServerCertificate=True",
                b => b.MigrationsAssembly("LANBERO.CoreTenant.Infrastructure")))
            .BuildServiceProvider();
        using var scope = provider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<DbContextBase>().Database;

        // Migration ids start with a timestamp, so the check matches the name at the end.
        Assert.Contains(database.GetMigrations(), m => m.EndsWith("_InitialCreate"));
        Assert.False(database.HasPendingModelChanges());
    }
}
