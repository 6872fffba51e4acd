namespace LANBERO.CoreTenant.Application.DTOs;

/// <summary>
/// Either a token (Auth) or, when the user belongs to several organisations, the list to choose from.
/// </summary>
public class LoginResponseDto
{
    public bool RequiresOrganisationSelection { get; set; }
    public AuthDto? Auth { get; set; }
    public List<OrganisationDto> Organisations { get; set; } = [];
}
