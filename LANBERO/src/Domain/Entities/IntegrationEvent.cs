namespace LANBERO.Domain.Entities;

/// <summary>
/// An event sent to other services.
/// </summary>
public abstract class IntegrationEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
}
