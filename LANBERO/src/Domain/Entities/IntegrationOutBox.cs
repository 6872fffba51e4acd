namespace LANBERO.Domain.Entities;

/// <summary>
/// An integration event stored to be sent later.
/// </summary>
public class IntegrationOutBox : IntegrationEntity
{
    public string Type { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
