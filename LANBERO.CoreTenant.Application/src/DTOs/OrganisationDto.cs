/*
 * An organisation as returned to callers: id, name and subdomain.
 */
namespace LANBERO.CoreTenant.Application.DTOs;

public class OrganisationDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subdomain { get; set; } = string.Empty;
}
