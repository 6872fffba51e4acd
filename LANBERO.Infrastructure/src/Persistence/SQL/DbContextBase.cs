/*
 * An EF Core context takes its schema, entity configurations, conventions and extra interceptors
 * from an optional DbConfig. It dispatches domain events before saving. SaveChangesAsync gathers
 * events from tracked Entity instances, sends them through the dispatcher, clears them, and then
 * persists the changes. Model building ignores DomainEvent and applies the configured assemblies
 * and callback. It then applies the configurations from this assembly. Clone opens a new context
 * on the same connection string and passes on the same collaborators.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using LANBERO.Domain.Entities;
using LANBERO.Domain.Interfaces;
using LANBERO.Infrastructure.Persistence.SQL.Data.Interceptors;
using LANBERO.Infrastructure.Persistence.SQL.Data.Models;

namespace LANBERO.Infrastructure.Persistence.SQL;

public class DbContextBase : DbContext
{
    private readonly DbConfig? config;
    private readonly IMediator? mediator;
    private readonly IDomainEventDispatcher? dispatcher;

    /// <summary>
    /// Leaves config, mediator and dispatcher null, so model building applies only this assembly's
    /// configurations and only the audit interceptor is added.
    /// </summary>
    public DbContextBase()
    {

    }

    public DbContextBase(DbContextOptions<DbContextBase> options, IMediator? mediator, IDomainEventDispatcher? dispatcher) : base(options)
    {
        this.mediator = mediator;
        this.dispatcher = dispatcher;
    }

    public DbContextBase(DbContextOptions<DbContextBase> options, DbConfig? config, IMediator? mediator, IDomainEventDispatcher? dispatcher) : base(options)
    {
        this.config=config;
        this.mediator = mediator;
        this.dispatcher = dispatcher;
    }

    public DbContextBase(DbContextOptions<DbContextBase> options, DbConfig? config, IDomainEventDispatcher? dispatcher) : base(options)
    {
        this.config = config;
        this.dispatcher = dispatcher;
    }

    public IMediator? GetMediator() => mediator;
    /// <summary>
    /// Only the connection string is carried over; the new options lack any migrations assembly or
    /// warning settings of the original.
    /// </summary>
    public DbContextBase Clone()
    {
        var optionsBuilder = new DbContextOptionsBuilder<DbContextBase>();
        optionsBuilder.UseSqlServer(Database.GetConnectionString());

        return new DbContextBase(optionsBuilder.Options, config, mediator, dispatcher);
    }
    /// <summary>
    /// Events are dispatched before the base save, so handlers run before the changes are written.
    /// If the save then fails, those events have already been sent and cleared.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        var domainEvents = ChangeTracker
            .Entries<Entity>()
            .SelectMany(e => e.Entity.DomainEvents)
            .ToList();

        if (domainEvents.Any())
        {
            await dispatcher.DispatchAsync(domainEvents);

            // Events are cleared only after DispatchAsync completes, so an exception from dispatch
            // leaves them on the entities.
            foreach (var entity in ChangeTracker.Entries<Entity>())
                entity.Entity.ClearDomainEvents();
        }

        return await base.SaveChangesAsync(cancellationToken);
    }
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        // Runs after the base conventions, so the config callback can add to or replace them.
        config?.ConfigurationBuilder?.Invoke(configurationBuilder);
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
        // The audit interceptor is always registered first, ahead of any interceptors from config,
        // which are added in their listed order.
        optionsBuilder.AddInterceptors(new AuditableEntityInterceptor());
        if (config?.Interceptors != null)
        {
            foreach (var interceptor in config.Interceptors)
            {
                optionsBuilder.AddInterceptors(interceptor);
            }
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Always ignore DomainEvent
        modelBuilder.Ignore<DomainEvent>();

        if (config != null)
        {
            // Set default schema from config
            if (!string.IsNullOrWhiteSpace(config.DefaultSchema))
            {
                modelBuilder.HasDefaultSchema(config.DefaultSchema??"");
            }

            // Apply configurations from all EntityAssemblies
            if (config.EntityAssemblies.Any())
            {
                foreach (var assembly in config.EntityAssemblies)
                {
                    // Each assembly is scanned for IEntityTypeConfiguration implementations, in
                    // the order the config lists them.
                    modelBuilder.ApplyConfigurationsFromAssembly(assembly);
                }
            }

            // Invoke any additional model builder actions from config
            config.ConfigureModelBuilder?.Invoke(modelBuilder);
        }

        // Apply configurations from the current assembly
        modelBuilder.ApplyConfigurationsFromAssembly(
            System.Reflection.Assembly.GetExecutingAssembly()
        );

        // The executing-assembly configurations are applied last, so they override any earlier
        // setting for the same entity.
        base.OnModelCreating(modelBuilder);
    }
}
