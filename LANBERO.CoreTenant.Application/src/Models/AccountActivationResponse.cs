/*
 * Outcome of activating an account: a success flag, the user's id if any, and a message.
 */
namespace LANBERO.CoreTenant.Application.Models;

public record AccountActivationResponse(bool success, Guid? UserId, string? Message);
