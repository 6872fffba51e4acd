/*
 * Fluent helpers that configure a BaseSpecification<T> from outside its class hierarchy. Each
 * helper forwards to a protected internal member of the specification and returns the same
 * instance, so the calls change it in place and can be chained. Expression includes are protected
 * only, so only the string form can be reached from here.
 */
using System.Linq.Expressions;
using LANBERO.Application.Common.Sql;

namespace LANBERO.Application.Common.Extensions;

public static class BaseSpecificationExtensions
{
    /// <summary>
    /// Page numbers are 1-based, and this also turns on NoTracking through ApplyPaging.
    /// </summary>
    public static BaseSpecification<T> AddPaging<T>(this BaseSpecification<T> specification, int pageNumber, int count)
    {
        specification.ApplyPaging(pageNumber, count);
        return specification;
    }

    public static BaseSpecification<T> AddIncludes<T>(this BaseSpecification<T> specification, params string[] includes)
    {
        // An empty includes array leaves the specification unchanged.
        foreach (string include in includes)
        {
            specification.AddInclude(include);
        }
        return specification;
    }

    public static BaseSpecification<T> AddOrderByDesc<T>(this BaseSpecification<T> specification, Expression<Func<T, object>> orderByDescending)
    {
        specification.ApplyOrderByDescending(orderByDescending);
        return specification;
    }

    public static BaseSpecification<T> AddOrderBy<T>(this BaseSpecification<T> specification, Expression<Func<T, object>> orderBy)
    {
        specification.ApplyOrderBy(orderBy);
        return specification;
    }
}
