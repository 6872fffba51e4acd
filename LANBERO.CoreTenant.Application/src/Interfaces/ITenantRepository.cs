/*
 * Declares asynchronous storage operations for tenants, their organisations and users: lookups by
 * id, domain or email, a full listing, and adds.
 */
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface ITenantRepository
    {
        Task<Tenant> GetByIdAsync(Guid id);
        Task<Organisation> GetOrganisationAsync(Guid id);
        Task AddAsync(Tenant tenant);
        Task AddOrganisationAsync(Organisation organisation);
        Task AddUserAsync(User user);
        Task<IEnumerable<Tenant>> GetAllAsync();
        Task<Tenant> GetByDomainAsync(string domain);
        /// <summary>
        /// Overload of the id-based organisation lookup, keyed by a domain string instead.
        /// </summary>
        Task<Organisation> GetOrganisationAsync(string domain);
        Task<Tenant> GetByEmailAsync(string email);
    }

}
