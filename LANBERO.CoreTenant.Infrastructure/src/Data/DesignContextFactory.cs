/*
 * Builds the DbContextBase that Entity Framework Core design-time tools, such as migrations, use.
 * It points the context at SQL Server, excludes DomainEntity from the model, defaults the schema
 * to CoreTenant and passes this assembly to the config.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System.Reflection;
using LANBERO.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL;
using LANBERO.Infrastructure.Persistence.SQL.Data.Models;

namespace LANBERO.CoreTenant.Infrastructure.Data;

public class DesignContextFactory : IDesignTimeDbContextFactory<DbContextBase>
{
    public DbContextBase CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<DbContextBase>();

        var connectionString = "Server=203.0.113.10,1433;Database=LANBERODemo;User Id=app_user;Password=<password>;TrustServerCertificate=True";

        // Migrations are generated into and read from the CoreTenant infrastructure assembly
        // rather than the assembly that declares DbContextBase.
        optionsBuilder.UseSqlServer(connectionString, b =>
            b.MigrationsAssembly("LANBERO.CoreTenant.Infrastructure"));

       
        var cfg = new DbConfig("dbo");
        // Inside this callback, tables with no explicit schema are placed under CoreTenant.
        cfg.InsertModelBuilder(m => {
            m.Ignore<DomainEntity>();
            m.HasDefaultSchema("CoreTenant");
            });

        // GetExecutingAssembly returns the assembly holding this factory, so its model types are
        // the ones added.
        cfg.AddAssemblies(Assembly.GetExecutingAssembly());

        return new DbContextBase(optionsBuilder.Options, cfg, null);
    }
}
