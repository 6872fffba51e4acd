/*
 * Holds a reset token for one user id, with an expiry time and a used flag. Construction starts it
 * unused with a new Guid, and MarkAsUsed sets the flag with no way here to clear it. Expiry is
 * only stored, since no member compares ExpiresAt with the clock.
 */
using LANBERO.Domain.Entities;

namespace LANBERO.CoreTenant.Domain.Entities;

public class PasswordResetToken : DomainEntity
{
    public Guid UserId { get; private set; }
    public string Token { get; private set; }

    public DateTime ExpiresAt { get; private set; }
    public bool IsUsed { get; private set; }

    public User User { get; private set; }

    public PasswordResetToken(Guid userId, string token, DateTime expiresAt)
    {
        Id = Guid.NewGuid();
        UserId = userId;
        Token = token;
        ExpiresAt = expiresAt;
        IsUsed = false;
    }
    private PasswordResetToken()
    {

    }
    public void MarkAsUsed()
    {
        IsUsed = true;
    }
}
