using LANBERO.CoreTenant.Application.Models;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Extensions;

/// <summary>
/// Registered by a host to add a user type and claims to the tokens of its users.
/// </summary>
public interface IAuthExtensionHandler
{
    Task<AuthExtensionData> HandleAuthAsync(User user);
}
