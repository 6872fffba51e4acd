/*
 * Sends one email to a recipient with a subject and body.
 */
namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface IEmailService
    {
        Task SendEmailAsync(string to, string subject, string body);
    }
}
