/*
 * Wraps the generic repositories of one unit of work to read and add users, roles and
 * user-organisation links. Each query builds a GenericSpecification from a filter and navigation
 * names given as strings. The specification is then handed to FirstAsync for single results or
 * Find for lists. The three fixed repositories come from the unit of work injected in the
 * constructor. The generic organisation query asks that same unit of work for a repository per
 * call.
 */
using System.Linq.Expressions;
using LANBERO.Application.Common.Extensions;
using LANBERO.Application.Common.Sql;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Infrastructure.Repositories
{
    /// <summary>
    /// Repository extension specific to this application. Allows us to extend
    /// the base repository and add more specialist methods (like adding users).
    /// </summary>
    public class UserRepository : IUserRepository
    {
        private readonly ISqlUnitOfWork _unitOfWork;
        /// <summary>
        /// Fetched once in the constructor; GetUsersByOrganisationAsync cannot use it because its
        /// entity type is the generic T.
        /// </summary>
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<Role> _roleRepository;
        private readonly IRepository<UserOrganisation> _userOrganisationRepository;

        public UserRepository(ISqlUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;

            _userRepository = _unitOfWork.GetRepository<User>();
            _roleRepository = _unitOfWork.GetRepository<Role>();
            _userOrganisationRepository = _unitOfWork.GetRepository<UserOrganisation>();
        }


        public async Task<User?> GetByIdAsync(Guid id)
        {
            var specification = new GenericSpecification<User>(u => u.Id == id);
            // Include names are plain strings, so they must match navigation property names on
            // User.
            specification.AddIncludes(new[] { "Role", "UserAccount" });
            return await _userRepository.FirstAsync(specification);
        }

        public async Task<User?> GetByEmailAsync(string email)
        {
            var specification = new GenericSpecification<User>(u => u.Email == email);
            specification.AddIncludes(new[] { "Role", "UserAccount" });
            return await _userRepository.FirstAsync(specification);
        }
        public async Task<List<UserOrganisation>> GetUserOrganisationsAsync(Guid userId)
        {
            var specification = new GenericSpecification<UserOrganisation>(uo => uo.UserId == userId);
            specification.AddIncludes(new[] { "Organisation" });

            var organisations = await _userOrganisationRepository.Find(specification);
            // Materialises the result into the List the interface returns.
            return organisations.ToList();
        }

        public async Task AddAsync(User user)
        {
            await _userRepository.Add(user);
        }
        public async Task AddUserOrganisationAsync(UserOrganisation userOrganisation)
        {
            await _userOrganisationRepository.Add(userOrganisation);
        }
        public async Task<User> GetByEmailAndOrganisationAsync(string email, Guid organisationId)
        {
            // Matches only a user with this email who also has a UserOrganisation link to the
            // given organisation; the same email under another organisation gives no match.
            var specification = new GenericSpecification<User>(u => u.Email == email
            && u.UserOrganisations.Any(y=>y.OrganisationId == organisationId));
            specification.AddIncludes(new[] { "UserOrganisations","UserAccount" });
            return await _userRepository.FirstAsync(specification);
        }

        public async Task<Role> GetRoleByIdAsync(Guid roleId)
        {
            // Roles are looked up by key directly, with no specification or includes.
            return await _roleRepository.FindById(roleId);
        }
        /// <summary>
        /// T lets callers query a User subtype through its own repository; the filter and default
        /// includes work for every T because they use only User members.
        /// </summary>
        public async Task<List<T>> GetUsersByOrganisationAsync<T>(Guid organisationId, params string[] includes) where T : User
        {
            var repo = _unitOfWork.GetRepository<T>();

            // Inactive users are dropped; an active user is kept when any one of their
            // organisation links matches.
            var specification = new GenericSpecification<T>(
                u => u.IsActive && u.UserOrganisations.Any(y => y.OrganisationId == organisationId)
            );

            specification.AddIncludes(new[] { "UserAccount", "Role" });
            // Caller includes are appended to UserAccount and Role; with none passed, only those
            // two defaults are loaded.
            specification.AddIncludes(includes);

            var users = await repo.Find(specification);
            return users.ToList();
        }

        public async Task<User?> GetByActivationCodeAsync(string activationCode)
        {
            // Matches through the UserAccount navigation, so the code is compared against the
            // account's ActivationCode.
            var specification = new GenericSpecification<User>(u => u.UserAccount.ActivationCode == activationCode);           
            specification.AddIncludes(new[] { "UserAccount" });
            return await _userRepository.FirstAsync(specification);
        }
    }
}
