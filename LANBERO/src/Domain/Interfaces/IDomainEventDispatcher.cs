using LANBERO.Domain.Entities;

namespace LANBERO.Domain.Interfaces;

/// <summary>
/// Hands the events raised by saved entities to their handlers.
/// </summary>
public interface IDomainEventDispatcher
{
    Task DispatchAsync(IEnumerable<DomainEvent> domainEvents);
}
