/*
 * Collects the settings a database context is built from: assemblies to scan for entity
 * configurations, interceptors, a default schema, optional model and convention callbacks, and a
 * domain event dispatcher. The Add methods append to the lists, so repeated calls accumulate,
 * while the callback and dispatcher setters replace any earlier value.
 */
using System.Reflection;
using LANBERO.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace LANBERO.Infrastructure.Persistence.SQL.Data.Models;

/// <summary>
/// Classe permettant de configurer la connecion à un dbcontext spécifiques.
/// </summary>
public record DbConfig
{
    /// <summary>
    /// Stays null until AddDispatcher is called, so GetDispatcher returns null before then despite
    /// the null-forgiving initializer.
    /// </summary>
    private IDomainEventDispatcher _dispatcher = null!;

    public DbConfig(string defaultSchema = "dbo")
    {
        DefaultSchema = defaultSchema;
    }

    public List<Assembly> EntityAssemblies { get; private set; } = [];

    public List<IInterceptor> Interceptors { get; private set; } = [];
    public string? DefaultSchema { get; private set; }

    /// <summary>
    /// Only the last callback passed to InsertModelBuilder is kept, and passing null clears it.
    /// </summary>
    public Action<ModelBuilder>? ConfigureModelBuilder { get; private set; }
    public Action<ModelConfigurationBuilder>? ConfigurationBuilder { get; private set; }


    public IDomainEventDispatcher? GetDispatcher() => _dispatcher;


    /// <summary>
    /// Méthode qui permet d'ajouter des configurations d'entité : IEntityTypeConfiguration<TEntity>
    /// </summary>
    /// <param name="assemblies"></param>
    public void AddAssemblies(params Assembly[] assemblies)
    {
        EntityAssemblies.AddRange(assemblies);
    }

    public void AddInterceptors(params IInterceptor[] interceptors)
    {
        Interceptors.AddRange(interceptors);
    }

    public void AddDispatcher(IDomainEventDispatcher dispatcher) => _dispatcher = dispatcher;

    public void InsertModelBuilder(Action<ModelBuilder>? callback)
    {
        ConfigureModelBuilder = callback;
    }

    public void SetConfigurationBuilder(Action<ModelConfigurationBuilder>? callback)
    {
        ConfigurationBuilder = callback;
    }

       
}
