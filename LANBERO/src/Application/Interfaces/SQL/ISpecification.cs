/*
 * Read-only view of a query description: criteria, three include forms, ordering, grouping,
 * paging, tracking and a text filter. Total is the only settable member.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

namespace LANBERO.Application.Interfaces.SQL;

public interface ISpecification<T>
{
    Expression<Func<T, bool>> Criteria { get; }
    List<Expression<Func<T, object>>> Includes { get; }
    List<string> IncludeStrings { get; }
    /// <summary>
    /// The order and group expressions are nullable here but non-nullable on
    /// BaseSpecification&lt;T&gt;.
    /// </summary>
    Expression<Func<T, object>>? OrderBy { get; }
    Expression<Func<T, object>>? OrderByDescending { get; }
    Expression<Func<T, object>>? GroupBy { get; }
    List<Func<IQueryable<T>, IIncludableQueryable<T, object>>> IncludeList { get; }
    string Filter { get; }
    int Take { get; }
    int Skip { get; }
    bool IsPagingEnabled { get; }
    bool NoTracking { get; }
    int Total { get; set; }

}
