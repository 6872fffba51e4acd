/*
 * Outcome of unlocking a password: a success flag, the user's id if any, and a message.
 */
namespace LANBERO.CoreTenant.Application.Models;

public record PasswordUnlockResponse(bool success, Guid? UserId, string? Message);
