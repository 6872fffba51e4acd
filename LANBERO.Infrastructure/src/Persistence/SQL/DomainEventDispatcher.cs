using MediatR;
using LANBERO.Domain.Entities;
using LANBERO.Domain.Interfaces;

namespace LANBERO.Infrastructure.Persistence.SQL;

/// <summary>
/// Publishes each event through MediatR, in the order raised.
/// </summary>
public class DomainEventDispatcher(IPublisher publisher) : IDomainEventDispatcher
{
    public async Task DispatchAsync(IEnumerable<DomainEvent> domainEvents)
    {
        foreach (var domainEvent in domainEvents)
            await publisher.Publish(domainEvent);
    }
}
