/*
 * Gives subclasses value equality: two objects are equal when they have the same runtime type and
 * equal components in the same order.
 */
namespace LANBERO.Domain.ValueObjects;

/// <summary>
/// Compared by its components rather than by reference.
/// </summary>
public abstract class ValueObject
{
    protected abstract IEnumerable<object?> GetEqualityComponents();

    public override bool Equals(object? obj) =>
        obj is ValueObject other && other.GetType() == GetType() && GetEqualityComponents().SequenceEqual(other.GetEqualityComponents());

    /// <summary>
    /// Components are folded into the hash in order, so equal objects always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        GetEqualityComponents().Aggregate(0, (hash, component) => HashCode.Combine(hash, component));

    public static bool operator ==(ValueObject? left, ValueObject? right) => Equals(left, right);

    public static bool operator !=(ValueObject? left, ValueObject? right) => !Equals(left, right);
}
