/*
 * Records a named permission tied to a role through RoleId; outside code can build one only
 * through Create, which assigns a new Guid.
 */
using LANBERO.Domain.Entities;

namespace LANBERO.CoreTenant.Domain.Entities;

public class Permission : DomainEntity
{
    public string Name { get; private set; }
    public Guid RoleId { get; private set; }

    private Permission() { /* For EF Core */ }

    public static Permission Create(string name, Guid roleId)
    {
        return new Permission
        {
            Id = Guid.NewGuid(),
            Name = name,
            RoleId = roleId,
        };
    }
}
