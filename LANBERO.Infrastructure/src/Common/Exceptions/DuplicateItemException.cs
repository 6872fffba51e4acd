namespace LANBERO.Infrastructure.Common.Exceptions;

/// <summary>
/// A save broke a unique key or index.
/// </summary>
public class DuplicateItemException(string message) : Exception(message)
{
}
