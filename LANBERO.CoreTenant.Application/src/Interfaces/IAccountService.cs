/*
 * Account operations keyed by user id: reading and updating profile and account data, changing the
 * password and deactivating. It also activates an account or unlocks its password from an
 * activation code, and those two report their outcome in a response record.
 */
using LANBERO.CoreTenant.Application.DTOs;
using LANBERO.CoreTenant.Application.Models;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface IAccountService
    {
        Task<UserProfileDto> GetProfileAsync(Guid userId);
        Task UpdateProfileAsync(Guid userId, string email, string name);
        Task ChangePasswordAsync(Guid userId, string currentPassword, string newPassword);
        Task<UserDataDto> GetUserDataAsync(Guid userId, string userType);
        Task<AccountActivationResponse> ActivateAccountAsync(string activationCode);
        Task<PasswordUnlockResponse> UnlockAccountPassword(string activationCode, string password);
        Task DeactivateAccountAsync(Guid userId, string userType);
    }
}
