/*
 * A tenant as returned to callers; OrganisationIds lists the organisation of every membership the
 * tenant has.
 */
namespace LANBERO.CoreTenant.Application.DTOs;

public class TenantDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Subdomain { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public List<Guid> OrganisationIds { get; set; } = [];
}
