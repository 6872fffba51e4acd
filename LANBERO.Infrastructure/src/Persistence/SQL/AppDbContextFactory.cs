/*
 * Builds a SQL Server DbContextBase from a stored connection string, naming the assembly that
 * holds migrations. The pending-model-changes warning is set to be logged. The context uses a
 * DbConfig with the default schema "dbo" and an optional assembly for entity configurations. No
 * mediator or dispatcher is supplied to the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Reflection;
using LANBERO.Infrastructure.Persistence.SQL;
using LANBERO.Infrastructure.Persistence.SQL.Data.Models;

namespace LANBERO.Infrastructure.Persistence.SQL
{
    public class AppDbContextFactory
    {
        private readonly string _connectionString;

        public AppDbContextFactory(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbContextBase CreateDbContext(string migrationAssembly, Assembly? assembly = null)
        {
            var optionsBuilder = new DbContextOptionsBuilder<DbContextBase>();
            // The migrations assembly is given by name, so migrations can live outside the
            // assembly that declares DbContextBase.
            optionsBuilder.UseSqlServer(_connectionString, b => b.MigrationsAssembly(migrationAssembly));
            optionsBuilder.ConfigureWarnings(warnings =>
                warnings.Log(RelationalEventId.PendingModelChangesWarning)
            );

            var dbConfig = new DbConfig("dbo");
            dbConfig.InsertModelBuilder(m =>
            {
            });
            dbConfig.AddAssemblies(assembly);

            // This overload takes no mediator, so GetMediator on the returned context yields null.
            return new DbContextBase(optionsBuilder.Options, dbConfig, null);
        }
    }
}
