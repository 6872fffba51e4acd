/*
 * Creates an IntegrationEvent from an outbox record and lists available types.
 */
using LANBERO.Domain.Entities;

namespace LANBERO.Domain.Common;

public interface IIntegrationEventFactory
{
    IntegrationEvent Create(IntegrationOutBox integrationEvent);
    List<string> AvailableTypes { get; }
}
