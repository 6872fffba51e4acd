/*
 * Declares the tenant operations, which return TenantDto results rather than domain entities, for
 * registration, lookup, deactivation and linking users to organisations.
 */
using LANBERO.CoreTenant.Application.DTOs;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface ITenantService
    {
        Task<TenantDto> RegisterTenantAsync(string email, string name, string password, string organisationName, string subdomain, string roleName);
        Task<TenantDto> GetTenantAsync(Guid id);
        Task DeactivateTenantAsync(Guid id);
        Task AddUserToOrganisationAsync(Guid userId, Guid organisationId);


        Task<List<TenantDto>> GetAllTenantsAsync();
        /// <summary>
        /// Overload of the id-based lookup, keyed by a domain string.
        /// </summary>
        Task<TenantDto> GetTenantAsync(string domain);
    }
}
