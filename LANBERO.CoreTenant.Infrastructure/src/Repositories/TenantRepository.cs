/*
 * Reads and adds tenants, organisations and users through three generic repositories, all taken
 * from one unit of work so that they share it. Tenants can be found by id, email or subdomain, and
 * organisations by id or subdomain. The email lookup and the full listing also load each tenant's
 * user-organisation links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LANBERO.Application.Common.Extensions;
using LANBERO.Application.Common.Sql;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Infrastructure.Repositories
{
    public class TenantRepository : ITenantRepository
    {
        private readonly ISqlUnitOfWork _unitOfWork;
        private readonly IRepository<Tenant> _tenantRepository;
        private readonly IRepository<Organisation> _organisationRepository;
        /// <summary>
        /// Users are added through this tenant repository. The class has no separate user lookup.
        /// </summary>
        private readonly IRepository<User> _userRepository;


        public TenantRepository(ISqlUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            _tenantRepository = unitOfWork.GetRepository<Tenant>();
            _organisationRepository = unitOfWork.GetRepository<Organisation>();
            _userRepository = unitOfWork.GetRepository<User>();
        }

        public async Task<Tenant?> GetByIdAsync(Guid id) =>
            await _tenantRepository.FindById(id);

        public async Task<Organisation?> GetOrganisationAsync(Guid id) =>
            await _organisationRepository.FindById(id);

        public async Task<Organisation?> GetOrganisationAsync(string domain) =>
            await _organisationRepository.SingleAsync(x =>x.Subdomain == domain);

        public async Task<Tenant?> GetByEmailAsync(string email)
        {
            // The email is an exact equality match. The user-organisation links are loaded with
            // the tenant so the caller can see its memberships in one query.
            var specification = new GenericSpecification<Tenant>(x => x.Email == email);
            specification.AddIncludes(nameof(Tenant.UserOrganisations));
            return await _tenantRepository.SingleAsync(specification);
        }

        public async Task AddAsync(Tenant tenant) =>
         await _tenantRepository.Add(tenant);

        public async Task AddOrganisationAsync(Organisation organisation) =>
           await _organisationRepository.Add(organisation);

        public async Task AddUserAsync(User user) =>
         await _userRepository.Add(user);

        public async Task<IEnumerable<Tenant>> GetAllAsync()
        {
            // The predicate matches every tenant. A specification is built instead of a bare
            // predicate so that the user-organisation include can be attached.
            var specification = new GenericSpecification<Tenant>(x => true);
            specification.AddIncludes(nameof(Tenant.UserOrganisations));
            return await _tenantRepository.Find(specification);

        }

        /// <summary>
        /// Unlike the string overload of GetOrganisationAsync, this matches the subdomain on Tenant
        /// rather than on Organisation.
        /// </summary>
        public async Task<Tenant> GetByDomainAsync(string domain) =>
            await _tenantRepository.SingleAsync(x => x.Subdomain == domain);
    }
}
