/*
 * Declares asynchronous storage operations for users, their roles and their organisation
 * memberships, including lookups by id, email or activation code.
 */
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface IUserRepository
    {
        Task<User> GetByIdAsync(Guid id);
        Task<User> GetByEmailAndOrganisationAsync(string email, Guid organisationId);
        Task<Role> GetRoleByIdAsync(Guid roleId);
        Task<User> GetByEmailAsync(string email);
        Task<List<UserOrganisation>> GetUserOrganisationsAsync(Guid userId);
        Task AddAsync(User user);
        Task AddUserOrganisationAsync(UserOrganisation userOrganisation);
        /// <summary>
        /// Generic over User and its subtypes; includes is a params array, so callers may pass no
        /// strings or several.
        /// </summary>
        Task<List<T>> GetUsersByOrganisationAsync<T>(Guid organisationId, params string[] includes) where T : User;

        Task<User> GetByActivationCodeAsync(string activationCode);
    }


}
