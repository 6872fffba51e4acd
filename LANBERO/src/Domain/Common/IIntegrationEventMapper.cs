/*
 * Maps domain events to outbox records and exposes an event factory.
 */
using LANBERO.Domain.Entities;

namespace LANBERO.Domain.Common;

public interface IIntegrationEventMapper
{

    IIntegrationEventFactory Factory { get; }
    List<IntegrationOutBox> Map(params DomainEvent[] domainEvents);

}
