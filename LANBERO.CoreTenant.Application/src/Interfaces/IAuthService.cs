/*
 * Logs a user in, possibly returning organisations to choose from, then issues a token for the
 * chosen organisation.
 */
using LANBERO.CoreTenant.Application.DTOs;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface IAuthService
    {
        Task<LoginResponseDto> LoginAsync(string email, string password, Guid? organisationId);
        Task<AuthDto> SelectOrganisationAsync(Guid userId, Guid organisationId, string userType);
    }
}
