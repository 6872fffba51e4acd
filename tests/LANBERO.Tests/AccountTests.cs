/*
 * Exercises account activation, login, profiles, password change and password reset through a
 * TestHost built per test: users are created with RegisterAsync or ReadyAsync, each service is
 * resolved inside host.In, and the tests assert on returned records, exception messages, JWT
 * claims and published events. EventQueue.BindAsync is awaited before the actions whose events are
 * later read with NextAsync. StaffHandler is registered in two tests as the auth or profile
 * extension handler, so its fixed user type and desk claim show up in tokens, profiles and user
 * data.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.DependencyInjection;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Extensions;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Application.Models;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.Tests;

/// <summary>
/// Returns fixed data whatever the user: user type staff for both handlers and, for auth, an extra
/// desk claim of 7 that the login test reads back from the JWT.
/// </summary>
public class StaffHandler : IAuthExtensionHandler, IProfileExtensionHandler
{
    public Task<AuthExtensionData> HandleAuthAsync(User user) =>
        Task.FromResult(new AuthExtensionData { UserType = "staff", AdditionalClaims = { ["desk"] = "7" } });

    public Task<ProfileExtensionData> HandleProfileAsync(User user) =>
        Task.FromResult(new ProfileExtensionData { UserType = "staff" });
}

public class AccountTests
{
    private const string Password = "Secret#1";

    /// <summary>
    /// Each helper call makes its own host.In call, so, as the failed-save test shows, a change
    /// left pending in one In call does not reach the next.
    /// </summary>
    private static Task<T> Account<T>(TestHost host, Func<IAccountService, Task<T>> action) =>
        host.In(sp => action(sp.GetRequiredService<IAccountService>()));

    /// <summary>
    /// Completes when the login succeeds and faults when it is refused, so tests await it to prove
    /// a login works and hand it to ThrowsAsync for refusals.
    /// </summary>
    private static Task Login(TestHost host, string email, string password, Guid? organisationId = null) =>
        host.In(sp => sp.GetRequiredService<IAuthService>().LoginAsync(email, password, organisationId));

    [Fact]
    public async Task ActivateAccount_activates_once_and_refuses_an_unknown_code()
    {
        using var host = new TestHost();
        // RegisterAsync yields the user and its activation code; the user is not yet activated,
        // since the first ActivateAccountAsync succeeds.
        var (tenant, code) = await host.RegisterAsync("a@example.com", "a");

        var activated = await Account(host, a => a.ActivateAccountAsync(code));
        Assert.Equal(new AccountActivationResponse(true, tenant.Id, null), activated);
        // A second use of the same code returns a response instead of throwing, and its message
        // says the account is already activated.
        Assert.Equal("Account is already activated", (await Account(host, a => a.ActivateAccountAsync(code))).Message);
        Assert.Equal(new AccountActivationResponse(false, null, "Invalid activation code"), await Account(host, a => a.ActivateAccountAsync("REGUNKNOWN")));
    }

    [Fact]
    public async Task UnlockAccountPassword_sets_the_first_password_once()
    {
        using var host = new TestHost();
        await using var events = await EventQueue.BindAsync();
        var (tenant, code) = await host.RegisterAsync("a@example.com", "a", "initial");
        await Account(host, a => a.ActivateAccountAsync(code));

        // Unlocking needs the activated account and sets the first password, which the login two
        // lines down then uses.
        Assert.True((await Account(host, a => a.UnlockAccountPassword(code, Password))).success);
        // The event read for this name and address carries the user's id as userId.
        Assert.Equal(tenant.Id, (await events.NextAsync("Identity.Account.PasswordUpdated.v1", "a@example.com")).GetProperty("userId").GetGuid());
        await Login(host, "a@example.com", Password);
        // A second unlock is refused with a message rather than an exception, and the login after
        // it shows the password was left as it was.
        Assert.Equal("Password not locked", (await Account(host, a => a.UnlockAccountPassword(code, "other"))).Message);
        await Login(host, "a@example.com", Password);
        Assert.False((await Account(host, a => a.UnlockAccountPassword("REGUNKNOWN", "x"))).success);
    }

    [Fact]
    public async Task Login_issues_a_30_day_token_with_the_users_claims()
    {
        using var host = new TestHost(s => s.AddScoped<IAuthExtensionHandler, StaffHandler>());
        var tenant = await host.ReadyAsync("a@example.com", "a");

        var login = await host.In(sp => sp.GetRequiredService<IAuthService>().LoginAsync("a@example.com", Password, null));

        // Login picks tenant.OrganisationIds[0] by itself, so no selection step is required.
        Assert.False(login.RequiresOrganisationSelection);
        Assert.Equal(("a@example.com", "Admin", tenant.OrganisationIds[0], "staff"), (login.Auth!.Email, login.Auth.RoleName, login.Auth.OrganisationId, login.Auth.UserType));
        // ExpiresIn counts seconds: 30 days is 30 × 86400 = 2,592,000, and the range allows one
        // second to pass during the call.
        Assert.InRange(login.Auth.ExpiresIn, 30 * 86400 - 1, 30 * 86400);
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(login.Auth.Token);
        Assert.Equal(tenant.Id.ToString(), jwt.Claims.Single(c => c.Type == "user_id").Value);
        Assert.Equal(tenant.OrganisationIds[0].ToString(), jwt.Claims.Single(c => c.Type == "organisation_id").Value);
        // user_type and desk come from StaffHandler, the desk claim through its AdditionalClaims.
        Assert.Equal(["Admin", "staff", "7"], new[] { "role", "user_type", "desk" }.Select(t => jwt.Claims.Single(c => c.Type == t).Value));
        // ValidTo must fall within the minute before now plus 30 days.
        Assert.InRange(jwt.ValidTo, DateTime.UtcNow.AddDays(30).AddMinutes(-1), DateTime.UtcNow.AddDays(30));
        // The result of ValidateToken is discarded; the call only has to complete without an
        // exception.
        host.Provider.GetRequiredService<LANBERO.CoreTenant.Infrastructure.Services.TokenService>().ValidateToken(login.Auth.Token, out _);

        var chosen = await host.In(sp => sp.GetRequiredService<IAuthService>().LoginAsync("a@example.com", Password, tenant.OrganisationIds[0]));
        Assert.Equal(tenant.OrganisationIds[0], chosen.Auth!.OrganisationId);
    }

    [Fact]
    public async Task Login_refusals()
    {
        using var host = new TestHost();
        var ready = await host.ReadyAsync("ready@example.com", "ready");
        // Beside the ready user: new is registered only, locked is activated but not unlocked, and
        // alone is ready but loses every organisation below.
        var (_, code) = await host.RegisterAsync("new@example.com", "new");
        var (_, lockedCode) = await host.RegisterAsync("locked@example.com", "locked");
        await Account(host, a => a.ActivateAccountAsync(lockedCode));
        var alone = await host.ReadyAsync("alone@example.com", "alone");
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            // Removes every UserOrganisation row of alone and saves, leaving it with no
            // membership.
            uow.GetRepository<UserOrganisation>().RemoveRange(await uow.GetRepository<UserOrganisation>().Find(uo => uo.UserId == alone.Id));
            await uow.SaveChangesAsync();
        });

        // Asserts the login throws exactly UnauthorizedAccessException, since xUnit's
        // ThrowsAsync<T> accepts no subclass, and that its message matches.
        async Task Refused(string message, string email, string password = Password, Guid? organisationId = null) =>
            Assert.Equal(message, (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Login(host, email, password, organisationId))).Message);

        await Refused("Invalid credentials", "nobody@example.com");
        await Refused("User account needs to be unlocked. Please check your email for the activation link", "new@example.com");
        await Refused("User account needs password to be reset. Please check your email for the reset link", "locked@example.com");
        // With a wrong password each of these users gets the plain Invalid credentials message, so
        // for them the state messages above appear only with the right password.
        await Refused("Invalid credentials", "ready@example.com", "wrong");
        await Refused("Invalid credentials", "new@example.com", "wrong");
        await Refused("Invalid credentials", "locked@example.com", "wrong");
        await Refused("User is not associated with any organisations", "alone@example.com");
        await Refused("User is not associated with the specified organisation", "ready@example.com", Password, alone.OrganisationIds[0]);
    }

    [Fact]
    public async Task SelectOrganisation_issues_a_token_for_a_member_organisation_only()
    {
        using var host = new TestHost();
        var a = await host.ReadyAsync("a@example.com", "a");
        // b is only registered; its organisation serves below as one that a does not belong to.
        var (b, _) = await host.RegisterAsync("b@example.com", "b");

        var auth = await host.In(sp => sp.GetRequiredService<IAuthService>().SelectOrganisationAsync(a.Id, a.OrganisationIds[0], "user"));

        Assert.Equal((a.OrganisationIds[0], "Admin"), (auth.OrganisationId, auth.RoleName));
        Assert.Equal(a.OrganisationIds[0].ToString(), new JwtSecurityTokenHandler().ReadJwtToken(auth.Token).Claims.Single(c => c.Type == "organisation_id").Value);
        // ThrowsAsync<Exception> matches only the exact type, so this refusal is a plain
        // Exception, not an UnauthorizedAccessException as in login.
        var refused = await Assert.ThrowsAsync<Exception>(() => host.In(sp => sp.GetRequiredService<IAuthService>().SelectOrganisationAsync(a.Id, b.OrganisationIds[0], "user")));
        Assert.Equal("User is not associated with the specified organisation", refused.Message);
    }

    [Fact]
    public async Task Profile_and_user_data_merge_the_handlers_user_type()
    {
        // StaffHandler is the profile handler only in this test, so user type staff comes from it
        // in both the profile and the user data.
        using var host = new TestHost(s => s.AddScoped<IProfileExtensionHandler, StaffHandler>());
        var (tenant, _) = await host.RegisterAsync("a@example.com", "a");

        var profile = await Account(host, a => a.GetProfileAsync(tenant.Id));
        Assert.Equal(("a@example.com", "Name", "Admin", "staff"), (profile.Email, profile.Name, profile.RoleName, profile.UserType));
        var data = await Account(host, a => a.GetUserDataAsync(tenant.Id, "user"));
        // A freshly registered user, not yet activated, already reports IsActive true and no
        // DeactivatedAt.
        Assert.Equal(("Admin", "staff", true, null), (data.RoleName, data.UserType, data.IsActive, data.DeactivatedAt));
        Assert.Equal("Org a", Assert.Single(data.Organisations).Name);
        Assert.Equal("User not found", (await Assert.ThrowsAsync<Exception>(() => Account(host, a => a.GetProfileAsync(Guid.NewGuid())))).Message);
    }

    [Fact]
    public async Task UpdateProfile_changes_email_and_name()
    {
        using var host = new TestHost();
        var (tenant, _) = await host.RegisterAsync("a@example.com", "a");

        await host.In(sp => sp.GetRequiredService<IAccountService>().UpdateProfileAsync(tenant.Id, "new@example.com", "New"));

        var profile = await Account(host, a => a.GetProfileAsync(tenant.Id));
        Assert.Equal(("new@example.com", "New"), (profile.Email, profile.Name));
    }

    [Fact]
    public async Task A_failed_save_throws_and_changes_nothing()
    {
        using var host = new TestHost();
        var tenant = await host.ReadyAsync("a@example.com", "a");
        // b is registered only to own an email, which a then tries to take.
        await host.RegisterAsync("b@example.com", "b");

        await host.In(async sp =>
        {
            var account = sp.GetRequiredService<IAccountService>();
            await Assert.ThrowsAsync<Exception>(() => account.UpdateProfileAsync(tenant.Id, "b@example.com", "B"));
            // The duplicate email stays pending in this scope, so the next saves fail too.
            await Assert.ThrowsAsync<Exception>(() => account.ChangePasswordAsync(tenant.Id, Password, "New#2"));
            await Assert.ThrowsAsync<Exception>(() => account.DeactivateAccountAsync(tenant.Id, "user"));
        });

        // In new host.In calls, login with the old email and password still works and the user is
        // still active, so none of the three failed changes was stored.
        await Login(host, "a@example.com", Password);
        var data = await Account(host, a => a.GetUserDataAsync(tenant.Id, "user"));
        Assert.Equal(("a@example.com", true), (data.Email, data.IsActive));
    }

    [Fact]
    public async Task ChangePassword_needs_the_current_one_and_publishes_an_event()
    {
        using var host = new TestHost();
        await using var events = await EventQueue.BindAsync();
        var tenant = await host.ReadyAsync("a@example.com", "a");

        // A wrong current password throws a plain Exception and does not block the correct change
        // that follows.
        var wrong = await Assert.ThrowsAsync<Exception>(() => host.In(sp => sp.GetRequiredService<IAccountService>().ChangePasswordAsync(tenant.Id, "wrong", "New#2")));
        Assert.Equal("Invalid current password", wrong.Message);
        await host.In(sp => sp.GetRequiredService<IAccountService>().ChangePasswordAsync(tenant.Id, Password, "New#2"));

        // Two PasswordUpdated events for the address are awaited, so two must arrive after
        // BindAsync during this test.
        await events.NextAsync("Identity.Account.PasswordUpdated.v1", "a@example.com");
        await events.NextAsync("Identity.Account.PasswordUpdated.v1", "a@example.com");
        await Login(host, "a@example.com", "New#2");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Login(host, "a@example.com", Password));
    }

    [Fact]
    public async Task DeactivateAccount_stamps_the_user()
    {
        using var host = new TestHost();
        var (tenant, _) = await host.RegisterAsync("a@example.com", "a");

        await host.In(sp => sp.GetRequiredService<IAccountService>().DeactivateAccountAsync(tenant.Id, "user"));

        var data = await Account(host, a => a.GetUserDataAsync(tenant.Id, "user"));
        Assert.False(data.IsActive);
        Assert.NotNull(data.DeactivatedAt);
    }

    [Fact]
    public async Task PasswordReset_sends_a_code_that_resets_once()
    {
        using var host = new TestHost();
        await using var events = await EventQueue.BindAsync();
        await host.ReadyAsync("a@example.com", "a");

        // The code is read from the resetCode field of the event that the request publishes.
        await host.In(sp => sp.GetRequiredService<IPasswordResetService>().RequestPasswordResetAsync("a@example.com"));
        var code = (await events.NextAsync("Identity.Account.PasswordResetCode.v1", "a@example.com")).GetProperty("resetCode").GetString()!;
        await host.In(sp => sp.GetRequiredService<IPasswordResetService>().ResetPasswordAsync(code, "Reset#3"));

        await events.NextAsync("Identity.Account.PasswordReset.v1", "a@example.com");
        await Login(host, "a@example.com", "Reset#3");
        // A code works once: a second reset with it throws.
        var reused = await Assert.ThrowsAsync<Exception>(() => host.In(sp => sp.GetRequiredService<IPasswordResetService>().ResetPasswordAsync(code, "Again#4")));
        Assert.Equal("Invalid or expired reset token", reused.Message);
    }

    [Fact]
    public async Task PasswordReset_is_silent_for_unknown_emails_and_refuses_expired_or_unknown_tokens()
    {
        using var host = new TestHost();
        var (tenant, _) = await host.RegisterAsync("a@example.com", "a");
        await host.In(async sp =>
        {
            // Seeds a token for the user whose expiry lies one minute in the past, saved through
            // the SQL unit of work.
            await sp.GetRequiredService<IPasswordResetTokenRepository>().AddAsync(new PasswordResetToken(tenant.Id, "expired", DateTime.UtcNow.AddMinutes(-1)));
            await sp.GetRequiredService<ISqlUnitOfWork>().SaveChangesAsync();
        });

        await host.In(sp => sp.GetRequiredService<IPasswordResetService>().RequestPasswordResetAsync("nobody@example.com"));
        // The request for an unknown email neither throws nor adds a token: only the seeded one is
        // counted.
        Assert.Equal(1, await host.In(sp => sp.GetRequiredService<ISqlUnitOfWork>().GetRepository<PasswordResetToken>().Count()));
        // Both the expired token and one that was never stored throw on reset.
        foreach (var token in new[] { "expired", "unknown" })
            await Assert.ThrowsAsync<Exception>(() => host.In(sp => sp.GetRequiredService<IPasswordResetService>().ResetPasswordAsync(token, "x")));
    }
}
