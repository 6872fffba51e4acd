/*
 * Result of a successful authentication: the issued token, with the email, role name, user type
 * and organisation it was issued for.
 */
namespace LANBERO.CoreTenant.Application.DTOs;

public class AuthDto
{
    public string Token { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? RoleName { get; set; }
    public Guid OrganisationId { get; set; }
    public string? UserType { get; set; }
    /// <summary>
    /// Seconds until the token expires.
    /// </summary>
    public long ExpiresIn { get; set; }
}
