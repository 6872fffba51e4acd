namespace LANBERO.Domain.Entities;

/// <summary>
/// Base of the stored integration rows.
/// </summary>
public abstract class IntegrationEntity
{
    public Guid Id { get; set; }
}
