/*
 * Reads and adds password reset tokens through a repository taken from the shared SQL unit of
 * work. Looking up a token by its string returns a match only while it is unused and not yet
 * expired, and loads its user and that user's account in the same query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LANBERO.Application.Common.Extensions;
using LANBERO.Application.Common.Sql;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Infrastructure.Repositories
{
    public class PasswordResetTokenRepository : IPasswordResetTokenRepository
    {
        private readonly IRepository<PasswordResetToken> _repository;

        public PasswordResetTokenRepository(ISqlUnitOfWork unitOfWork)
        {
             _repository = unitOfWork.GetRepository<PasswordResetToken>();
        }

        public async Task<PasswordResetToken> GetByTokenAsync(string token)
        {
            // The expiry test is strictly greater than the current UTC time, so a token that
            // expires at exactly this moment is already rejected. ExpiresAt has to be stored in
            // UTC for this comparison to be meaningful.
            var specification = new GenericSpecification<PasswordResetToken>(t => t.Token == token && !t.IsUsed && t.ExpiresAt > DateTime.UtcNow);
            // Loads the linked user and its account so the caller can reset that user's password
            // without another query.
            specification.AddIncludes(nameof(User), $"{nameof(User)}.{nameof(User.UserAccount)}");
            return await _repository.FirstAsync(specification);
        }

        public async Task AddAsync(PasswordResetToken token)
        {
            await _repository.Add(token);
        }
    }
}
