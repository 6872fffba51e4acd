/*
 * Authenticates users by email and password and issues JWTs bound to one organisation. LoginAsync
 * verifies credentials and account status, then loads the user's organisation links. It issues a
 * token for an explicitly requested or sole organisation, or else returns the organisation list
 * without a token. SelectOrganisationAsync then issues a token for a chosen organisation the user
 * belongs to. Both paths gather claims and a user type from every registered IAuthExtensionHandler
 * through GetAuthExtensionDataAsync and pass them to IJwtTokenGenerator.
 */
using LANBERO.CoreTenant.Application.DTOs;
using LANBERO.CoreTenant.Application.Extensions;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Application.Models;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Services;

public class AuthService : IAuthService
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IJwtTokenGenerator _jwtTokenGenerator;
    /// <summary>
    /// All registered handlers, consulted each time a token is issued.
    /// </summary>
    private readonly IEnumerable<IAuthExtensionHandler> _authExtensionHandlers;

    public AuthService(
        IUserRepository userRepository,
        IPasswordHasher passwordHasher,
        IJwtTokenGenerator jwtTokenGenerator,
        IEnumerable<IAuthExtensionHandler> authExtensionHandlers)
    {
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _jwtTokenGenerator = jwtTokenGenerator;
        _authExtensionHandlers = authExtensionHandlers;
    }

    /// <summary>
    /// Checks run in order: password verification, account activated, then password not locked, so
    /// only a caller with the right password learns the account's status. Because of the `!= true`
    /// and `!= false` comparisons, a null UserAccount fails both status checks.
    /// </summary>
    public async Task<LoginResponseDto> LoginAsync(string email, string password, Guid? organisationId)
    {
        // An unknown email throws the same "Invalid credentials" message as a wrong password, so
        // the two cases look alike to the caller.
        var user = await _userRepository.GetByEmailAsync(email) ?? throw new UnauthorizedAccessException("Invalid credentials");

        if (user == null || !_passwordHasher.VerifyPassword(password, user.GetPasswordHash))
            throw new UnauthorizedAccessException("Invalid credentials");

        // account activated ...
        if (user.UserAccount?.AccountActivated != true)
            throw new UnauthorizedAccessException("User account needs to be unlocked. Please check your email for the activation link");

        // password locked ...
        if (user.UserAccount?.PasswordLocked != false)
            throw new UnauthorizedAccessException("User account needs password to be reset. Please check your email for the reset link");

        // At least one organisation link is required; with none, login fails even with valid
        // credentials and an active account.
        var userOrganisations = await _userRepository.GetUserOrganisationsAsync(user.Id);
        // user is not associated with any organisations
        if (!userOrganisations.Any())
            throw new UnauthorizedAccessException("User is not associated with any organisations");

        // Get extension data from handlers
        var extensionData = await GetAuthExtensionDataAsync(user);

        // If organisationId is provided, validate and use it
        if (organisationId.HasValue)
        {
            // A requested organisation must be among the user's links; the id is never accepted on
            // its own.
            var hasAccess = userOrganisations.Any(uo => uo.OrganisationId == organisationId.Value);
            if (!hasAccess)
                throw new UnauthorizedAccessException("User is not associated with the specified organisation");

            var token = _jwtTokenGenerator.GenerateToken(user, user.Role.Name, organisationId.Value, extensionData);
            // ExpiresIn is the span from now to thirty days ahead, truncated to whole seconds:
            // about 2,592,000 (30 × 86,400). The two clock reads are separate, so the cast can
            // yield one second less.
            return new LoginResponseDto
            {
                RequiresOrganisationSelection = false,
                Auth = new AuthDto
                {
                    Token = token,
                    Email = user.Email,
                    RoleName = user.Role?.Name,
                    OrganisationId = organisationId.Value,
                    UserType = extensionData.UserType,
                    ExpiresIn = (long)(DateTime.UtcNow.AddDays(30) - DateTime.UtcNow).TotalSeconds,
                }
            };
        }

        // If user has only one organisation, use it
        if (userOrganisations.Count == 1)
        {
            // Exactly one link leaves nothing to choose, so that link's organisation goes into the
            // token directly.
            var singleOrgId = userOrganisations.First().OrganisationId;
            var token = _jwtTokenGenerator.GenerateToken(user, user.Role.Name, singleOrgId, extensionData);
            return new LoginResponseDto
            {
                RequiresOrganisationSelection = false,
                Auth = new AuthDto
                {
                    Token = token,
                    Email = user.Email,
                    RoleName = user.Role?.Name,
                    OrganisationId = singleOrgId,
                    UserType = extensionData.UserType,
                    ExpiresIn = (long)(DateTime.UtcNow.AddDays(30) - DateTime.UtcNow).TotalSeconds,
                }
            };
        }

        // return organisations for selection
        return new LoginResponseDto
        {
            RequiresOrganisationSelection = true,
            Organisations = [.. userOrganisations.Select(uo => new OrganisationDto{ Id = uo.OrganisationId, Name = uo.Organisation.Name, Subdomain = uo.Organisation.Subdomain})]
        };
    }

    /// <summary>
    /// Issues a token for an organisation chosen after LoginAsync returned a selection list;
    /// membership in that organisation is the check made here.
    /// </summary>
    public async Task<AuthDto> SelectOrganisationAsync(Guid userId, Guid organisationId, string userType)
    {
        // Lookup and membership failures here throw a plain Exception, not the
        // UnauthorizedAccessException that LoginAsync uses.
        var user = await _userRepository.GetByIdAsync(userId) ?? throw new Exception("User not found");
        var userOrganisations = await _userRepository.GetUserOrganisationsAsync(userId);
        if (!userOrganisations.Any(uo => uo.OrganisationId == organisationId))
            throw new Exception("User is not associated with the specified organisation");

        var extensionData = await GetAuthExtensionDataAsync(user);
        var token = _jwtTokenGenerator.GenerateToken(user, user.Role.Name, organisationId, extensionData);

        return new AuthDto
        {
            Token = token,
            Email = user.Email,
            RoleName = user.Role?.Name,
            OrganisationId = organisationId,
            UserType = extensionData.UserType
        };
    }

    /// <summary>
    /// Uses the same merge as the profile handlers. A non-null UserType from a later handler
    /// replaces an earlier one, and claims are written by key, so the last handler to set a key
    /// wins. For example, if one handler sets claim a to 1 and a later one sets a to 2 and b to 3,
    /// the result holds a=2 and b=3.
    /// </summary>
    private async Task<AuthExtensionData> GetAuthExtensionDataAsync(User user)
    {
        var extensionData = new AuthExtensionData();

        foreach (var handler in _authExtensionHandlers)
        {
            var data = await handler.HandleAuthAsync(user);
            if (data.UserType is not null)
            {
                extensionData.UserType = data.UserType;
            }
            foreach (var claim in data.AdditionalClaims)
            {
                extensionData.AdditionalClaims[claim.Key] = claim.Value;
            }
        }

        return extensionData;
    }

}
