/*
 * Hashes passwords and checks a plain password against a stored hash.
 */
namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface IPasswordHasher
    {
        string HashPassword(string password);
        bool VerifyPassword(string password, string passwordHash);
    }
}
