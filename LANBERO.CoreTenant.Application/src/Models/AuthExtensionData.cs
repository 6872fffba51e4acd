namespace LANBERO.CoreTenant.Application.Models;

/// <summary>
/// What an auth extension handler adds to a user's token.
/// </summary>
public class AuthExtensionData
{
    public string? UserType { get; set; }
    public Dictionary<string, string> AdditionalClaims { get; set; } = [];
}
