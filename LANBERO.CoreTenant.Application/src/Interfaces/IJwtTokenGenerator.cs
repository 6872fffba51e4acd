using LANBERO.CoreTenant.Application.Models;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    /// <summary>
    /// Issues a user's token for one organisation.
    /// </summary>
    public interface IJwtTokenGenerator
    {
        string GenerateToken(User user, string roleName, Guid organisationId, AuthExtensionData extensionData);
    }
}
