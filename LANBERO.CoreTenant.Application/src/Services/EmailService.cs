/*
 * Implements IEmailService by writing the recipient, subject and body to the console and
 * completing at once.
 */
using LANBERO.CoreTenant.Application.Interfaces;

namespace LANBERO.CoreTenant.Application.Services;

public class EmailService : IEmailService
{
    public Task SendEmailAsync(string to, string subject, string body)
    {
        Console.WriteLine($"Sending email to {to}: {subject} - {body}");
        return Task.CompletedTask;
    }
}
