/*
 * Handles forgotten passwords in two steps. RequestPasswordResetAsync stores a random one-hour
 * token for the user with the given email and publishes it in a PasswordResetCode event on the
 * identity exchange. ResetPasswordAsync later accepts that token, sets the new password hash,
 * marks the token used and publishes PasswordReset. Each step commits through ISqlUnitOfWork
 * before publishing, and a failed save throws with its message.
 */
using System;
using System.Threading.Tasks;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.CoreTenant.Domain.Messaging;

namespace LANBERO.CoreTenant.Application.Services;

public class PasswordResetService : IPasswordResetService
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordResetTokenRepository _tokenRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IEmailService _emailService;
    private readonly IRabbitMqNotificationPublisher notificationPublisher;
    private readonly ISqlUnitOfWork _unitOfWork;

    public PasswordResetService(
        IUserRepository userRepository,
        IPasswordResetTokenRepository tokenRepository,
        IPasswordHasher passwordHasher,
        IEmailService emailService,
        IRabbitMqNotificationPublisher notificationPublisher,
        ISqlUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _tokenRepository = tokenRepository;
        _passwordHasher = passwordHasher;
        _emailService = emailService;
        this.notificationPublisher = notificationPublisher;
        _unitOfWork = unitOfWork;
    }

    public async Task RequestPasswordResetAsync(string email)
    {
        var user = await _userRepository.GetByEmailAsync(email);
        // When no user matches, the request ends quietly: no token is stored, no event is
        // published and no error is raised.
        if (user == null)
            return;

        // A new GUID string serves as the reset code, and it expires one hour after creation,
        // measured in UTC.
        var token = Guid.NewGuid().ToString();
        var resetToken = new PasswordResetToken(user.Id, token, DateTime.UtcNow.AddHours(1));

        await _tokenRepository.AddAsync(resetToken);
        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new System.Exception(saveResult.ErrorMessage);

        #region Publish Notification
        await notificationPublisher.PublishAsync(new()
        {
            Exchange = "identity",
            RoutingKey = "identity.account",
            Message = new
            {
                EventType = "Identity.Account.PasswordResetCode.v1",
                UserId = user.Id,
                UserEmail = user.Email,
                ResetCode = token
            }
        });
        #endregion
    }

    public async Task ResetPasswordAsync(string token, string newPassword)
    {
        var resetToken = await _tokenRepository.GetByTokenAsync(token);
        // A token is rejected when it is missing, already used, or past ExpiresAt. One whose
        // ExpiresAt equals the current instant still passes, because the test is strictly less
        // than.
        if (resetToken == null || resetToken.IsUsed || resetToken.ExpiresAt < DateTime.UtcNow)
            throw new System.Exception("Invalid or expired reset token");

        var user = resetToken.User;
        user.ChangePassword(_passwordHasher.HashPassword(newPassword));
        // The token is marked used in the same save as the password change, so a second call with
        // this token fails the IsUsed check.
        resetToken.MarkAsUsed();

        var saveResult = await _unitOfWork.SaveChangesAsync(default);
        if (!saveResult.IsSuccess)
            throw new System.Exception(saveResult.ErrorMessage);

        #region Publish Notification
        await notificationPublisher.PublishAsync(new()
        {
            Exchange = "identity",
            RoutingKey = "identity.account",
            Message = new
            {
                EventType = "Identity.Account.PasswordReset.v1",
                UserId = user.Id,
                UserEmail = user.Email,
            }
        });
        #endregion
    }
}
