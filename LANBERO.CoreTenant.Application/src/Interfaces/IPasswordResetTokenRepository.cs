/*
 * Stores password reset tokens and finds one by its token string.
 */
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface IPasswordResetTokenRepository
    {
        Task<PasswordResetToken> GetByTokenAsync(string token);
        Task AddAsync(PasswordResetToken token);
    }
}
