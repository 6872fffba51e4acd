/*
 * Starts a password reset for an email and completes it with its token.
 */
namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface IPasswordResetService
    {
        Task RequestPasswordResetAsync(string email);
        Task ResetPasswordAsync(string token, string newPassword);
    }
}
