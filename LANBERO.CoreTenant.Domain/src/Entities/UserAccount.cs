/*
 * Holds the credentials and status of one user's account: password hash, activation and OTP codes,
 * password and account locks, activation state and their timestamps. The owning user creates it
 * and locks the password straight away, and UpdatePassword replaces the hash and unlocks it.
 * ActivateAccount and SetEmailVerified(true) both mark the account activated with a UTC time, and
 * ActivateAccount also lifts any account lock.
 */
using System;

namespace LANBERO.CoreTenant.Domain.Entities;

public class UserAccount : LANBERO.Domain.Entities.DomainEntity
{
    private UserAccount() { /* For EF Core */ }

    public UserAccount(string activationCode, string passwordHash)
    {
        this.ActivationCode = activationCode;
        PasswordHash = passwordHash;
    }

    public bool IsActive { get; protected set; }
    public string ActivationCode { get; private set; }
    public string PasswordHash { get; private set; }
    public string PasswordSalt { get; private set; }
    public string OTPCode { get; private set; }
    public bool PasswordLocked { get; private set; }
    public bool EmailNotified { get; private set; }
    public bool AccountLocked { get; private set; }
    public bool AccountActivated { get; private set; }
    public int LoginAttempts { get; private set; }
    public DateTimeOffset? AccountActivatedOn { get; private set; }
    public DateTimeOffset? AccountLockedOn { get; private set; }
    public DateTimeOffset? EmailNotifiedOn { get; private set; }
    public DateTimeOffset? LastLoginOn { get; private set; }

    public Guid UserId { get; private set; }
    public User User { get; private set; }


    public void Deactivate()=> IsActive = false;

    internal void LockPassword()
    {
        this.PasswordLocked = true;
    }
    public void UnLockPassword()
    {
        this.PasswordLocked = false;
    }
    public void ActivateAccount()
    {
        AccountActivated = true;
        AccountActivatedOn = DateTimeOffset.UtcNow;
        SetAccountUnLock();
    }
    /// <summary>
    /// Locks only when not already locked, so AccountLockedOn keeps the time of the first lock; it
    /// uses local DateTimeOffset.Now while the other stamps use UtcNow.
    /// </summary>
    internal void SetAccountLock(bool accountLocked)
    {
        if (!AccountLocked)
        {
            AccountLocked = true;
            AccountLockedOn = DateTimeOffset.Now;
        }
    }
    /// <summary>
    /// Clears the lock and its timestamp; on an unlocked account it does nothing.
    /// </summary>
    internal void SetAccountUnLock()
    {
        if (AccountLocked)
        {
            AccountLocked = false;
            AccountLockedOn = null;
        }
    }
    public void SetOTPCode(string code)
    {
        this.OTPCode = code;
    }

    /// <summary>
    /// Acts only when the requested state differs from the current one: true stamps
    /// AccountActivatedOn in UTC, false clears the flag but keeps the earlier timestamp.
    /// </summary>
    public void SetEmailVerified(bool verified)
    {
        if (this.AccountActivated != verified)
        {
            this.AccountActivated = verified;
            if (verified)
            {
                this.AccountActivated = true;
                AccountActivatedOn = DateTimeOffset.UtcNow;
            }
            else
            {
                this.AccountActivated = false;
            }

        }
    }
    internal void UpdatePassword(string passwordHash)
    {
        PasswordHash = passwordHash;
        UnLockPassword(); 
    }

}
