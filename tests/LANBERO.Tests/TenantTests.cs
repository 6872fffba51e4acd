/*
 * Tests tenant registration and the tenant service on a fresh database through TestHost's helpers.
 * The tests cover what registration stores and publishes, reuse of the Admin role, refusal of a
 * taken email or subdomain, lookups by id and by subdomain, deactivation, and adding a user to a
 * second organisation. RegisterAsync only registers; ReadyAsync also activates the account and
 * sets its password for tests that must log in.
 */
using Microsoft.Extensions.DependencyInjection;
using LANBERO.CoreTenant.Application.Interfaces;

namespace LANBERO.Tests;

public class TenantTests
{
    [Fact]
    public async Task RegisterTenant_stores_the_tenant_and_publishes_its_activation_code()
    {
        using var host = new TestHost();
        // Bound before registering so the activation event is not missed.
        await using var events = await EventQueue.BindAsync();
        var email = $"{Guid.NewGuid()}@example.com";

        var (tenant, code) = await host.RegisterAsync(email, "acme");

        Assert.Equal((email, "acme", true), (tenant.Email, tenant.Subdomain, tenant.IsActive));
        var registered = await events.NextAsync("Identity.Account.ActivationCode.v1", email);
        // The published activation code matches the one stored on the user's account, and its
        // userId is the tenant's id.
        Assert.Equal(code, registered.GetProperty("activationCode").GetString());
        Assert.Equal(tenant.Id, registered.GetProperty("userId").GetGuid());
        var user = await host.In(sp => sp.GetRequiredService<IUserRepository>().GetByEmailAsync(email));
        Assert.Equal("Admin", user.Role.Name);
        // Right after registration the account's password is locked.
        Assert.True(user.UserAccount.PasswordLocked);
        var organisation = await host.In(sp => sp.GetRequiredService<ITenantRepository>().GetOrganisationAsync("acme"));
        // The tenant's only organisation is the one registered under subdomain "acme".
        Assert.Equal([organisation.Id], tenant.OrganisationIds);
    }

    [Fact]
    public async Task RegisterTenant_reuses_the_role_and_refuses_a_taken_email_or_subdomain()
    {
        using var host = new TestHost();
        await host.RegisterAsync("a@example.com", "a");
        await host.RegisterAsync("b@example.com", "b");
        // Both registrations ask for the role "Admin"; the second user's RoleId equals the id of
        // the Admin role found by name.
        var roles = host.In(sp => sp.GetRequiredService<IUserRepository>().GetByEmailAsync("b@example.com"));
        Assert.Equal((await host.In(sp => sp.GetRequiredService<IRoleRepository>().GetByNameAsync("Admin")))!.Id, (await roles).RoleId);

        // A taken email and then a taken subdomain each make registration throw, and the tenant
        // count stays at 2.
        await Assert.ThrowsAnyAsync<Exception>(() => host.RegisterAsync("a@example.com", "c"));
        await Assert.ThrowsAnyAsync<Exception>(() => host.RegisterAsync("d@example.com", "a"));
        Assert.Equal(2, (await host.In(sp => sp.GetRequiredService<ITenantService>().GetAllTenantsAsync())).Count);
    }

    [Fact]
    public async Task Tenants_are_read_by_id_domain_and_all_and_unknown_ones_throw()
    {
        using var host = new TestHost();
        var (a, _) = await host.RegisterAsync("a@example.com", "a");
        await host.RegisterAsync("b@example.com", "b");

        await host.In(async sp =>
        {
            var tenants = sp.GetRequiredService<ITenantService>();
            var byId = await tenants.GetTenantAsync(a.Id);
            Assert.Equal(("a@example.com", "a"), (byId.Email, byId.Subdomain));
            Assert.Equal(a.OrganisationIds, byId.OrganisationIds);
            Assert.Equal(a.Id, (await tenants.GetTenantAsync("a")).Id);
            Assert.Equal(["a", "b"], (await tenants.GetAllTenantsAsync()).Select(t => t.Subdomain).Order());
            // An unknown id or subdomain throws a plain Exception with the message "Tenant not
            // found".
            Assert.Equal("Tenant not found", (await Assert.ThrowsAsync<Exception>(() => tenants.GetTenantAsync(Guid.NewGuid()))).Message);
            Assert.Equal("Tenant not found", (await Assert.ThrowsAsync<Exception>(() => tenants.GetTenantAsync("zzz"))).Message);
        });
    }

    [Fact]
    public async Task DeactivateTenant_marks_it_inactive()
    {
        using var host = new TestHost();
        var (tenant, _) = await host.RegisterAsync("a@example.com", "a");

        await host.In(sp => sp.GetRequiredService<ITenantService>().DeactivateTenantAsync(tenant.Id));

        Assert.False((await host.In(sp => sp.GetRequiredService<ITenantService>().GetTenantAsync(tenant.Id))).IsActive);
    }

    [Fact]
    public async Task AddUserToOrganisation_makes_login_ask_for_a_choice()
    {
        using var host = new TestHost();
        // Tenant a can log in; b is only registered.
        var a = await host.ReadyAsync("a@example.com", "a");
        var (b, _) = await host.RegisterAsync("b@example.com", "b");

        // Adds a's user to b's first organisation, so a now belongs to two organisations.
        await host.In(sp => sp.GetRequiredService<ITenantService>().AddUserToOrganisationAsync(a.Id, b.OrganisationIds[0]));

        // With two organisations and none chosen (null), login returns the list to pick from and
        // no Auth.
        var login = await host.In(sp => sp.GetRequiredService<IAuthService>().LoginAsync("a@example.com", "Secret#1", null));
        Assert.True(login.RequiresOrganisationSelection);
        Assert.Null(login.Auth);
        Assert.Equal(["Org a", "Org b"], login.Organisations.Select(o => o.Name).Order());
        await host.In(async sp =>
        {
            var tenants = sp.GetRequiredService<ITenantService>();
            // An unknown user id and an unknown organisation id each fail with their own message.
            Assert.Equal("User not found", (await Assert.ThrowsAsync<Exception>(() => tenants.AddUserToOrganisationAsync(Guid.NewGuid(), b.OrganisationIds[0]))).Message);
            Assert.Equal("Organisation not found", (await Assert.ThrowsAsync<Exception>(() => tenants.AddUserToOrganisationAsync(a.Id, Guid.NewGuid()))).Message);
        });
    }
}
