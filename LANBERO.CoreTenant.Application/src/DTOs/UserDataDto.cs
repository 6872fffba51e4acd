/*
 * A user's account data for callers: identity, role and user type, active state with an optional
 * deactivation time, and the organisations the user belongs to.
 */
namespace LANBERO.CoreTenant.Application.DTOs;

public class UserDataDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? RoleName { get; set; }
    public string? UserType { get; set; }
    public bool IsActive { get; set; }
    public DateTime? DeactivatedAt { get; set; }
    public List<OrganisationDto> Organisations { get; set; } = [];
}
