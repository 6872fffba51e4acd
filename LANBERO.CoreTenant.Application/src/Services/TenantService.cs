/*
 * Registers a tenant by reusing or creating its role, creating its organisation, the tenant and
 * the tenant's membership in that organisation, then saving them in one commit and publishing the
 * activation code. Reads map tenants to TenantDto, taking organisation ids from memberships that
 * are either loaded with the tenants or queried separately through the user repository. Each write
 * goes through repositories and is committed with SaveChangesAsync, and a failed save result
 * becomes an exception carrying its error message. Missing tenants, users or organisations raise
 * plain exceptions with a not-found message.
 */
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.DTOs;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.CoreTenant.Domain.Messaging;

namespace LANBERO.CoreTenant.Application.Services;

/// <summary>
/// Registers tenants with their organisation and role, and manages their memberships; a
/// registration publishes the account's activation code.
/// </summary>
public class TenantService : ITenantService
{
    private readonly ITenantRepository _tenantRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly IUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    /// <summary>
    /// Writes below are committed through this unit of work; each SaveChangesAsync result is
    /// checked, and a failure is thrown as an Exception.
    /// </summary>
    private readonly ISqlUnitOfWork _unitOfWork;
    /// <summary>
    /// Sends the activation-code event once a registration has been saved.
    /// </summary>
    private readonly IRabbitMqNotificationPublisher notificationPublisher;

    public TenantService(
        ITenantRepository tenantRepository,
        IRoleRepository roleRepository,
        IUserRepository userRepository,
        IPasswordHasher passwordHasher,
        ISqlUnitOfWork unitOfWork,
        IRabbitMqNotificationPublisher notificationPublisher)
    {
        _tenantRepository = tenantRepository;
        _roleRepository = roleRepository;
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _unitOfWork = unitOfWork;
        this.notificationPublisher = notificationPublisher;
    }

    /// <summary>
    /// The role is reused when one has the name. Everything is saved at once, so a second tenant
    /// with the same email or subdomain leaves nothing behind.
    /// </summary>
    public async Task<TenantDto> RegisterTenantAsync(string email, string name, string password, string organisationName, string subdomain, string roleName)
    {
        // The lookup uses the exact name passed in; the role's Id becomes the tenant's RoleId,
        // which the User table requires.
        var role = await _roleRepository.GetByNameAsync(roleName);
        if (role == null)
        {
            role = Role.Create(roleName);
            await _roleRepository.AddAsync(role);
        }

        // The organisation is created first because Tenant.Create needs its Id; a new organisation
        // is made on every call.
        var organisation = Organisation.Create(organisationName, subdomain);
        await _tenantRepository.AddOrganisationAsync(organisation);

        // Only the hash from IPasswordHasher reaches the entity, and the subdomain is stored on
        // both the organisation and the tenant.
        var tenant = Tenant.Create(email, name, _passwordHasher.HashPassword(password), subdomain, role.Id, organisation.Id);
        await _tenantRepository.AddAsync(tenant);
        // This membership row links the tenant to its new organisation; ToDtoAsync later reads
        // memberships back to fill OrganisationIds.
        await _userRepository.AddUserOrganisationAsync(new UserOrganisation(tenant.Id, organisation.Id));

        // The save runs before publishing, so a failed registration throws here and no activation
        // code is sent.
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new Exception(saveResult.ErrorMessage);

        #region Publish Notification
        // The activation code reaches its user only through this event.
        await notificationPublisher.PublishAsync(new()
        {
            Exchange = "identity",
            RoutingKey = "identity.account",
            Message = new
            {
                EventType = "Identity.Account.ActivationCode.v1",
                UserId = tenant.Id,
                UserEmail = tenant.Email,
                ActivationCode = tenant.UserAccount.ActivationCode
            }
        });
        #endregion

        return await ToDtoAsync(tenant);
    }

    public async Task<TenantDto> GetTenantAsync(Guid id)
    {
        // Both GetTenantAsync overloads throw a plain Exception with "Tenant not found" when the
        // repository returns null, then load memberships separately through ToDtoAsync.
        var tenant = await _tenantRepository.GetByIdAsync(id) ?? throw new Exception("Tenant not found");
        return await ToDtoAsync(tenant);
    }

    public async Task<TenantDto> GetTenantAsync(string domain)
    {
        var tenant = await _tenantRepository.GetByDomainAsync(domain) ?? throw new Exception("Tenant not found");
        return await ToDtoAsync(tenant);
    }

    public async Task<List<TenantDto>> GetAllTenantsAsync()
    {
        // GetAllAsync loads each tenant's memberships with it.
        var tenants = await _tenantRepository.GetAllAsync();
        // Mapping the loaded UserOrganisations directly avoids the extra membership query per
        // tenant that ToDtoAsync would make.
        return [.. tenants.Select(t => ToDto(t, t.UserOrganisations))];
    }

    public async Task DeactivateTenantAsync(Guid id)
    {
        var tenant = await _tenantRepository.GetByIdAsync(id) ?? throw new Exception("Tenant not found");

        // Deactivate changes the entity in memory; the change is stored by the save below, which
        // throws on failure.
        tenant.Deactivate();
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new Exception(saveResult.ErrorMessage);
    }

    /// <summary>
    /// Both ids must exist, or a not-found Exception is thrown before anything is added; a pair
    /// that is already linked is rejected at save by the unique UserId and OrganisationId index.
    /// </summary>
    public async Task AddUserToOrganisationAsync(Guid userId, Guid organisationId)
    {
        var user = await _userRepository.GetByIdAsync(userId) ?? throw new Exception("User not found");
        var organisation = await _tenantRepository.GetOrganisationAsync(organisationId) ?? throw new Exception("Organisation not found");

        await _userRepository.AddUserOrganisationAsync(new UserOrganisation(user.Id, organisation.Id));
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new Exception(saveResult.ErrorMessage);
    }

    /// <summary>
    /// Loads the tenant's memberships with a separate repository call before mapping.
    /// </summary>
    private async Task<TenantDto> ToDtoAsync(Tenant tenant) =>
        ToDto(tenant, await _userRepository.GetUserOrganisationsAsync(tenant.Id));

    /// <summary>
    /// Copies the tenant's fields and keeps only each membership's OrganisationId; no memberships
    /// give an empty list, and two memberships give two ids in their enumeration order.
    /// </summary>
    private static TenantDto ToDto(Tenant tenant, IEnumerable<UserOrganisation> organisations)
    {
        return new TenantDto
        {
            Id = tenant.Id,
            Email = tenant.Email,
            Name = tenant.Name,
            Subdomain = tenant.Subdomain,
            IsActive = tenant.IsActive,
            OrganisationIds = [.. organisations.Select(uo => uo.OrganisationId)]
        };
    }
}
