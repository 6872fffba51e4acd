/*
 * Manages a user's own account: reading profile and user data, editing name and email, changing or
 * unlocking the password, activating by code, and deactivating. Each write loads the user through
 * IUserRepository, changes it through a method on the entity, then commits with one
 * ISqlUnitOfWork.SaveChangesAsync call; password changes then publish a PasswordUpdated event to
 * the identity exchange. Reads merge data from every registered IProfileExtensionHandler through
 * GetProfileExtensionDataAsync. The Guid-based methods throw when a lookup or save fails, while
 * the activation-code methods report failure in their response objects instead.
 */
using Microsoft.Extensions.DependencyInjection;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.DTOs;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Application.Models;
using LANBERO.CoreTenant.Domain.Messaging;

namespace LANBERO.CoreTenant.Application.Services;

public class AccountService : IAccountService
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ISqlUnitOfWork _unitOfWork;
    private readonly IRabbitMqNotificationPublisher notificationPublisher;
    /// <summary>
    /// All registered implementations of the interface; GetProfileExtensionDataAsync merges their
    /// outputs in enumeration order.
    /// </summary>
    private readonly IEnumerable<IProfileExtensionHandler> _profileExtensionHandlers;

    public AccountService(
        IUserRepository userRepository,
        IPasswordHasher passwordHasher,
        ISqlUnitOfWork unitOfWork,
        IRabbitMqNotificationPublisher notificationPublisher,
        IEnumerable<IProfileExtensionHandler> profileExtensionHandlers
        )
    {
        this._userRepository = userRepository;
        _passwordHasher = passwordHasher;
        this._unitOfWork = unitOfWork;
        this.notificationPublisher = notificationPublisher;
        this._profileExtensionHandlers = profileExtensionHandlers;
    }

    public async Task<UserProfileDto> GetProfileAsync(Guid userId)
    {
        var user = await _userRepository.GetByIdAsync(userId) ?? throw new Exception("User not found");
        var role = await _userRepository.GetRoleByIdAsync(user.RoleId);

        // Handle profile extensions
        var extensionData = await GetProfileExtensionDataAsync(user);

        return new UserProfileDto
        {
            Id = user.Id,
            Email = user.Email,
            Name = user.Name,
            RoleName = role.Name,
            UserType = extensionData.UserType
        };
    }

    /// <summary>
    /// Runs each handler in turn and folds its results together: a non-null UserType replaces the
    /// earlier one, and each additional property is written by key, so a later handler overwrites a
    /// duplicate key. For example, if the first handler returns UserType "A" and the second returns
    /// null, the result keeps "A"; if both set key "k", the second value wins. With no handlers,
    /// the freshly constructed ProfileExtensionData is returned unchanged.
    /// </summary>
    private async Task<ProfileExtensionData> GetProfileExtensionDataAsync(Domain.Entities.User user)
    {
        var extensionData = new ProfileExtensionData();

        foreach (var handler in _profileExtensionHandlers)
        {
            var data = await handler.HandleProfileAsync(user);
            if (data.UserType is not null)
            {
                extensionData.UserType = data.UserType;
            }
            foreach (var prop in data.AdditionalProperties)
            {
                extensionData.AdditionalProperties[prop.Key] = prop.Value;
            }
        }

        return extensionData;
    }

    public async Task UpdateProfileAsync(Guid userId, string email, string name)
    {
        var user = await _userRepository.GetByIdAsync(userId) ?? throw new Exception("User not found");

        // The entity takes the new values, but nothing is stored until the save below, and a
        // failed save surfaces as an exception carrying the unit of work's message.
        user.UpdateProfile(email, name);
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new Exception(saveResult.ErrorMessage);
    }

    public async Task ChangePasswordAsync(Guid userId, string currentPassword, string newPassword)
    {
        var user = await _userRepository.GetByIdAsync(userId);
        // A missing user and a wrong current password raise the same message, and the new password
        // is hashed only after the old one verifies.
        if (user == null || !_passwordHasher.VerifyPassword(currentPassword, user.GetPasswordHash))
            throw new Exception("Invalid current password");

        var newPasswordHash = _passwordHasher.HashPassword(newPassword);

        user.ChangePassword(newPasswordHash);
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new Exception(saveResult.ErrorMessage);

        #region Publish Notification
        // Publishing follows the save, so the event goes out only once SaveChangesAsync has
        // succeeded; a failed save throws with its message.
        await notificationPublisher.PublishAsync(new()
        {
            Exchange = "identity",
            RoutingKey = "identity.account",
            Message = new
            {
                EventType = "Identity.Account.PasswordUpdated.v1",
                UserId = user.Id,
                UserEmail = user.Email,
            }
        });
        #endregion
    }

    public async Task<UserDataDto> GetUserDataAsync(Guid userId, string userType)
    {
        var user = await _userRepository.GetByIdAsync(userId) ?? throw new Exception("User not found");
        var extensionData = await GetProfileExtensionDataAsync(user);
        var organisations = await _userRepository.GetUserOrganisationsAsync(userId);

        // RoleName is read from the user's Role navigation with a null-safe access, whereas
        // GetProfileAsync loads the role separately by RoleId.
        return new UserDataDto
        {
            Id = user.Id,
            Email = user.Email,
            Name = user.Name,
            RoleName = user.Role?.Name,
            UserType = extensionData.UserType,
            IsActive = user.IsActive,
            DeactivatedAt = user.DeactivatedAt,
            Organisations = [.. organisations.Select(uo => new OrganisationDto { Id = uo.OrganisationId, Name = uo.Organisation.Name, Subdomain = uo.Organisation.Subdomain })]
        };
    }

    public async Task<AccountActivationResponse> ActivateAccountAsync(string activationCode)
    {
        var user = await _userRepository.GetByActivationCodeAsync(activationCode);
        if (user == null)
            return new AccountActivationResponse(false, null, "Invalid activation code");

        // A repeated activation with the same code reports success with an explanatory message and
        // performs no save.
        if (user.UserAccount.AccountActivated)
            return new AccountActivationResponse(true, user.Id, "Account is already activated");

        // Activation and email verification are committed by the same save call; a failed save
        // comes back as an unsuccessful response carrying the error message instead of an
        // exception.
        user.UserAccount?.ActivateAccount();
        user.UserAccount?.SetEmailVerified(true);
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
        {
            return new AccountActivationResponse(false, user.Id, saveResult.ErrorMessage);
        }

        return new AccountActivationResponse(success: true, UserId: user.Id, Message: default); // Success response;
    }

    public async Task<PasswordUnlockResponse> UnlockAccountPassword(string activationCode, string password)
    {
        var user = await _userRepository.GetByActivationCodeAsync(activationCode);
        if (user == null)
            return new PasswordUnlockResponse(false, null, "Invalid activation code");

        // An account whose password is not locked is reported as success with a message, and the
        // supplied password is not applied.
        if (!user.UserAccount.PasswordLocked)
            return new PasswordUnlockResponse(true, user.Id, "Password not locked");

        var newPasswordHash = _passwordHasher.HashPassword(password);

        user.ChangePassword(newPasswordHash);
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        // Unlike ChangePasswordAsync, a failed save returns an unsuccessful response, and the
        // method returns before any event is published.
        if (!saveResult.IsSuccess)
        {
            return new PasswordUnlockResponse(false, user.Id, saveResult.ErrorMessage);
        }

        #region Publish Notification
        await notificationPublisher.PublishAsync(new()
        {
            Exchange = "identity",
            RoutingKey = "identity.account",
            Message = new
            {
                EventType = "Identity.Account.PasswordUpdated.v1",
                UserId = user.Id,
                UserEmail = user.Email,
            }
        }, default);
        #endregion

        return new PasswordUnlockResponse(success: true, UserId: user.Id, Message: default); // Success response;
    }

    public async Task DeactivateAccountAsync(Guid userId, string userType)
    {
        var user = await _userRepository.GetByIdAsync(userId) ?? throw new Exception("User not found");

        user.Deactivate();
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new Exception(saveResult.ErrorMessage);
    }
}
