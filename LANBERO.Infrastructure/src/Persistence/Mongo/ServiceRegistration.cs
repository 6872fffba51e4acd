/*
 * Registers the MongoDB services for dependency injection: one client shared by the whole
 * application, plus a generic repository, event dispatcher and unit of work created per scope.
 */
using MongoDB.Driver;
using Microsoft.Extensions.DependencyInjection;
using LANBERO.Application.Interfaces.Mongo;
using LANBERO.Domain.Interfaces;
using LANBERO.Infrastructure.Persistence.SQL;

namespace LANBERO.Infrastructure.Persistence.Mongo
{
    public static class ServiceRegistration
    {
        public static IServiceCollection RegisterMongoServices(this IServiceCollection services, string connectionString, string databaseName)
        {
            services.AddScoped(typeof(IMongoRepository<>), typeof(MongoRepository<>));

            services.AddSingleton<IMongoClient>(sp => new MongoClient(connectionString));
            services.AddScoped<IDomainEventDispatcher, DomainEventDispatcher>();
            // Each scoped unit of work reuses the singleton client and is bound to the database
            // name captured from the method argument.
            services.AddScoped<IMongoUnitOfWork>(sp =>
            {
                var client = sp.GetRequiredService<IMongoClient>();
                return new MongoUnitOfWork(client, databaseName);
            });
            return services;
        }
    }
}
