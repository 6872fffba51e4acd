namespace LANBERO.CoreTenant.Application.Models;

/// <summary>
/// What a profile extension handler adds to a user's profile.
/// </summary>
public class ProfileExtensionData
{
    public string? UserType { get; set; }
    public Dictionary<string, object?> AdditionalProperties { get; set; } = [];
}
