/*
 * Models an organisation with a name, a subdomain and an active flag; Create gives it a new Guid
 * and starts it active, and Deactivate only ever clears that flag.
 */
using LANBERO.Domain.Entities;

namespace LANBERO.CoreTenant.Domain.Entities;

public class Organisation : DomainEntity
{
    public string Name { get; private set; }
    public string Subdomain { get; private set; }
    public bool IsActive { get; private set; }

    private Organisation() { /* For EF Core */ }

    public static Organisation Create(string name, string subdomain)
    {
        return new Organisation
        {
            Id = Guid.NewGuid(),
            Name = name,
            Subdomain = subdomain,
            IsActive = true,
        };
    }

    public void Deactivate()=> IsActive = false;
}
