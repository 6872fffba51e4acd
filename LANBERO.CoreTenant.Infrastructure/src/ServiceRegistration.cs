using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using System.Reflection;
using LANBERO.Domain.Entities;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Messaging;
using LANBERO.CoreTenant.Infrastructure.Repositories;
using LANBERO.CoreTenant.Infrastructure.Services;
using LANBERO.Infrastructure.Persistence.SQL;
using LANBERO.Infrastructure.Persistence.SQL.Data.Models;

namespace LANBERO.CoreTenant.Infrastructure;

public static class ServiceRegistration
{
    /// <summary>
    /// Registers the repositories, the hasher, the token service and the RabbitMQ publisher, and
    /// CoreTenant's context as DesignContextFactory builds it. useDatabase is the host's database
    /// choice, made after CoreTenant's configuration.
    /// </summary>
    public static IServiceCollection AddCoreTenantInfrastructure(this IServiceCollection services, Action<DbConfig, DbContextOptionsBuilder<DbContextBase>> useDatabase)
    {
        services.AddScoped<ITenantRepository, TenantRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IRoleRepository, RoleRepository>();
        services.AddScoped<IPasswordResetTokenRepository, PasswordResetTokenRepository>();
        services.AddScoped<ISubscriptionRepository, SubscriptionRepository>();
        services.AddScoped<IPasswordHasher, PasswordHasher>();
        // One instance, so a token revoked in one scope stays revoked in the others.
        services.AddSingleton<TokenService>();
        services.AddSingleton<IJwtTokenGenerator>(sp => sp.GetRequiredService<TokenService>());

        services.AddSingleton<IConnectionFactory>(sp => new ConnectionFactory
        {
            HostName = sp.GetRequiredService<IConfiguration>()["RabbitMQ:HostName"] ?? "localhost"
        });
        services.AddSingleton<RabbitMqConnection>();
        services.AddSingleton<IRabbitMqNotificationPublisher, RabbitMqEventBus>();

        return services.RegisterSqlServices((cfg, options) =>
        {
            cfg.InsertModelBuilder(m =>
            {
                m.Ignore<DomainEntity>();
                m.HasDefaultSchema("CoreTenant");
            });
            cfg.AddAssemblies(Assembly.GetExecutingAssembly());
            useDatabase(cfg, options);
        });
    }
}
