using Microsoft.Extensions.DependencyInjection;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Application.Services;

namespace LANBERO.CoreTenant.Application;

public static class ServiceRegistration
{
    /// <summary>
    /// Registers the services as scoped, so each request scope gets its own instance alongside its
    /// unit of work.
    /// </summary>
    public static IServiceCollection AddCoreTenantApplication(this IServiceCollection services)
    {
        services.AddScoped<ITenantService, TenantService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IAccountService, AccountService>();
        services.AddScoped<IPasswordResetService, PasswordResetService>();
        services.AddScoped<IEmailService, EmailService>();
        return services;
    }
}
