/*
 * A user's profile for callers: id, email and name, with an optional role name and user type.
 */
namespace LANBERO.CoreTenant.Application.DTOs;

public class UserProfileDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? RoleName { get; set; }
    public string? UserType { get; set; }
}
