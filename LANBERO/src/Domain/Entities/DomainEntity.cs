namespace LANBERO.Domain.Entities;

/// <summary>
/// Entity stored by Guid id; the audit stamps are filled on save.
/// </summary>
public abstract class DomainEntity : Entity
{
    public Guid Id { get; protected set; }

    public DateTimeOffset CreatedOn { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
