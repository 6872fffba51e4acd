using MediatR;

namespace LANBERO.Domain.Entities;

/// <summary>
/// Something that happened to an entity, published through MediatR when its changes are saved.
/// </summary>
public abstract class DomainEvent : INotification
{
}
