/*
 * Concrete specification for any entity type, with public constructors and static Build factories
 * for a criteria with an optional filter, a filter alone, or neither.
 */
using System.Linq.Expressions;

namespace LANBERO.Application.Common.Sql;

public class GenericSpecification<T> : BaseSpecification<T>
{
    /// <summary>
    /// A null filter becomes an empty string here, matching the default value of Filter.
    /// </summary>
    public GenericSpecification(Expression<Func<T, bool>> criteria, string filter = null) : base(criteria, filter ?? string.Empty)
    {
    }

    public GenericSpecification(string filter) : base(filter)
    {
    }

    public GenericSpecification()
    {
    }

    public static GenericSpecification<T> Build(Expression<Func<T, bool>> criteria, string filter = null) => new(criteria, filter);

    public static GenericSpecification<T> Build() => new();

    public static GenericSpecification<T> Build(string filter) => new(filter);




}
