/*
 * Hashes and verifies passwords with the BCrypt.Net library, wrapping its static HashPassword and
 * Verify calls behind the application's hasher interface.
 */
using BCrypt;
using BCrypt.Net;
using LANBERO.CoreTenant.Application.Interfaces;
using HashType = BCrypt.Net.HashType;

namespace LANBERO.CoreTenant.Infrastructure.Services
{
    public class PasswordHasher : IPasswordHasher
    {
        public string HashPassword(string password)
        {
            // BCrypt generates a random salt and embeds it in the returned string, so hashing the
            // same password twice gives different results and no separate salt needs storing.
            return BCrypt.Net.BCrypt.HashPassword(password);
        }

        public bool VerifyPassword(string password, string passwordHash)
        {
            return BCrypt.Net.BCrypt.Verify(password, passwordHash, hashType: HashType.SHA256);
        }
    }
}
