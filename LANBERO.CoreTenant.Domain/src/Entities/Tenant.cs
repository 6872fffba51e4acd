/*
 * Defines a user kind that adds a subdomain, on top of an abstract user base that owns email,
 * name, role id, active state and an account holding the password hash. Tenant.Create sets the
 * subdomain and then calls Initialize. Initialize assigns a new Guid, creates the account with a
 * generated activation code and the given hash, marks the user active and locks the password at
 * once. ChangePassword forwards to the account, which stores the new hash and unlocks the
 * password, and Deactivate stamps the UTC time of deactivation.
 */
using System;
using System.Collections.Generic;

using static Utilities.CodeGeneratorUtility;

namespace LANBERO.CoreTenant.Domain.Entities;

public class Tenant : User
{
    public string Subdomain { get; private set; }

    private Tenant() { /* For EF Core */ }

    public static Tenant Create(string email,string name, string passwordHash, string subdomain, Guid roleId, Guid organisationId)
    {
        var tenant = new Tenant
        {
            Subdomain = subdomain
        };

        tenant.Initialize(email, name, passwordHash, roleId, organisationId);


        return tenant;
    }
}

public abstract class  User : LANBERO.Domain.Entities.DomainEntity
{
    public string Email { get; protected set; }
    public string Name { get; protected set; }
    public Guid RoleId { get; protected set; }
    public Role Role { get; protected set; }
    public UserAccount UserAccount { get; private set; }
    public bool IsActive { get; protected set; }
    /// <summary>
    /// Returns an empty string when no account is attached, so callers never get null from this
    /// property.
    /// </summary>
    public string GetPasswordHash => this.UserAccount?.PasswordHash ?? "";
    public  List<UserOrganisation> UserOrganisations { get; private set; } = new();
    public DateTime? DeactivatedAt { get; private set; }
    protected User() { }

    protected void Initialize (string email,string name, string passwordHash, Guid roleId, Guid organisationId)
    {
        
        this.Id = Guid.NewGuid();
        this.Email = email;
        this.Name = name;
        this.RoleId = roleId;
        this.UserAccount = new UserAccount(GetCode("REG", 12), passwordHash);
        this.IsActive = true;
        this.UserAccount.LockPassword();
    }
    public void UpdateProfile(string email, string name)
    {
        this.Email= email;
        this.Name = name;
    }
    public void ChangePassword(string newPasswordHash)
    {
        this.UserAccount.UpdatePassword(newPasswordHash);
    }

    public void Deactivate()
    {
        IsActive = false;
        DeactivatedAt = DateTime.UtcNow;
    }

}
