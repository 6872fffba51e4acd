/*
 * Registers SQL persistence services in a dependency injection container and applies database
 * migrations. The registration builds one shared configuration and one base options builder, and
 * lets the caller adjust both through an optional callback. Each scope then receives options
 * copied from that builder, plus any save-change interceptors registered in the container. The
 * migration helper migrates the given context first, then a context built for each named migration
 * assembly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.Domain.Interfaces;
namespace LANBERO.Infrastructure.Persistence.SQL
{
    public static class ServiceRegistration
    {
        public static IServiceCollection RegisterSqlServices(this IServiceCollection services, Action<Data.Models.DbConfig, DbContextOptionsBuilder<DbContextBase>>? configureDb = null)
        {
            var dbSchema = "dbo";
            services.AddScoped<ISqlUnitOfWork, SqlUnitOfWork>();
            services.AddScoped(typeof(IRepository<>), typeof(Repository<>));

            var optionsBuilder = new DbContextOptionsBuilder<DbContextBase>();
            var dbConfig = new Data.Models.DbConfig(dbSchema);
            // This assembly's entities are always included; the callback can add more assemblies
            // after it.
            dbConfig.EntityAssemblies.Add(Assembly.GetExecutingAssembly());
            // The callback runs once, here, so changes it makes to the config or builder apply to
            // every scope created later.
            configureDb?.Invoke(dbConfig, optionsBuilder);

            services.AddScoped<IDomainEventDispatcher, DomainEventDispatcher>();
            // Every scope receives this same config instance.
            services.AddScoped(x => dbConfig);
            // Save-change interceptors are read from the container only when the options are
            // resolved, so interceptors registered later are still picked up. Each scope adds them
            // to its own copy of the registered options.
            services.AddScoped(sp =>
            {
                var scopeOptionsBuilder = new DbContextOptionsBuilder<DbContextBase>(optionsBuilder.Options);
                var interceptors = sp.GetServices<ISaveChangesInterceptor>();
                if (interceptors != null || interceptors!.Any())
                {
                    scopeOptionsBuilder.AddInterceptors(interceptors);
                }
                return scopeOptionsBuilder.Options;
            });

            services.AddDbContext<DbContextBase>();

            return services;
        }

        public static void RunMigrations(this DbContextBase dbContext, string connectionString, params string[] migrationAssemblies)
        {
            // A null context skips all migrations, including those of the extra assemblies.
            if (dbContext != null)
            {
                dbContext.Database.Migrate();

                var dbContextFactory = new AppDbContextFactory(connectionString);

                foreach (var assemblyName in migrationAssemblies)
                {
                    // Each assembly is loaded by name and gets its own context from the factory,
                    // which shares one connection string.
                    var migrationDbContext = dbContextFactory.CreateDbContext(assemblyName, Assembly.Load(assemblyName));

                    migrationDbContext.Database.Migrate();
                }
            }
        }
    }
}
