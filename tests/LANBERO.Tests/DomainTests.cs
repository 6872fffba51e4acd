/*
 * Checks domain objects without a host: the starting state of a user from BackOfficeUser.Create,
 * and EmailAddress validation and equality by value.
 */
using LANBERO.BackOffice.Domain.Entities;
using LANBERO.CoreTenant.Domain.ValueObjects;

namespace LANBERO.Tests;

public class DomainTests
{
    [Fact]
    public void BackOfficeUser_keeps_its_tenant_and_gets_a_locked_account_with_an_activation_code()
    {
        var tenantId = Guid.NewGuid();
        var user = BackOfficeUser.Create(tenantId, "bo@example.com", "Back Office", "hash", Guid.NewGuid(), Guid.NewGuid());

        Assert.Equal(tenantId, user.TenantId);
        Assert.NotEqual(Guid.Empty, user.Id);
        Assert.True(user.IsActive);
        Assert.Equal("hash", user.GetPasswordHash);
        Assert.True(user.UserAccount.PasswordLocked);
        Assert.False(user.UserAccount.AccountActivated);
        // Codes are REG followed by twelve upper-case letters or digits, 15 characters in all.
        Assert.Matches("^REG[A-Z0-9]{12}$", user.UserAccount.ActivationCode);
        // A second user, even with empty ids, gets a different code.
        Assert.NotEqual(user.UserAccount.ActivationCode, BackOfficeUser.Create(tenantId, "b", "b", "h", Guid.Empty, Guid.Empty).UserAccount.ActivationCode);
    }

    [Fact]
    public void EmailAddress_refuses_blanks_and_compares_by_address()
    {
        var created = EmailAddress.Create("a@example.com");
        Assert.True(created.IsSuccess);
        Assert.Equal("a@example.com", (string)created.Value);
        Assert.Equal(created.Value, EmailAddress.Create("a@example.com").Value);
        Assert.True(created.Value == EmailAddress.Create("a@example.com").Value);
        Assert.True(created.Value != EmailAddress.Create("A@example.com").Value);
        Assert.Equal(created.Value.GetHashCode(), EmailAddress.Create("a@example.com").Value.GetHashCode());

        var blank = EmailAddress.Create("  ");
        Assert.False(blank.IsSuccess);
        Assert.Equal("address cannot be null or whitespace.", blank.ErrorMessage);
        // Text that is not blank but has no address form also fails.
        Assert.False(EmailAddress.Create("not an email").IsSuccess);
    }
}
