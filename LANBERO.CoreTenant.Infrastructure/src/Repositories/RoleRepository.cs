/*
 * Finds roles by id or by exact name and adds new roles. Every call is forwarded to the generic
 * Role repository, which the unit of work supplies once at construction.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LANBERO.Application.Common.Sql;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Infrastructure.Repositories
{
    public class RoleRepository : IRoleRepository
    {
        private readonly ISqlUnitOfWork _unitOfWork;
        private readonly IRepository<Role> _roleRepository;

        public RoleRepository(ISqlUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            _roleRepository = unitOfWork.GetRepository<Role>();
        }
        public async Task<Role?> GetByIdAsync(Guid id) =>
            await _roleRepository.FindById(id);
        /// <summary>
        /// The match is an equality test on the whole name, so a partial name finds nothing.
        /// </summary>
        public async Task<Role?> GetByNameAsync(string name) =>
            await _roleRepository.FirstAsync(r => r.Name == name);
        public async Task AddAsync(Role role) =>
            await _roleRepository.Add(role);
    }
}
