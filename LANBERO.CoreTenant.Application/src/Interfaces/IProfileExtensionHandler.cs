using LANBERO.CoreTenant.Application.Models;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    /// <summary>
    /// Registered by a host to add a user type and properties to the profiles of its users.
    /// </summary>
    public interface IProfileExtensionHandler
    {
        Task<ProfileExtensionData> HandleProfileAsync(User user);
    }
}
