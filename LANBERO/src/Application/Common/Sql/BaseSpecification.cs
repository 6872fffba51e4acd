/*
 * Abstract query description that a repository can read through ISpecification<T>. It holds a
 * filter predicate, three kinds of include (expression, string path and include function),
 * ascending and descending order, grouping, paging, a tracking flag and a free-text Filter. The
 * constructors all lead to the primary constructor, which fixes Criteria. Everything else is set
 * after construction by the protected methods or by BaseSpecificationExtensions.
 */
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using LANBERO.Application.Interfaces.SQL;

namespace LANBERO.Application.Common.Sql;

public abstract class BaseSpecification<T>(Expression<Func<T, bool>> criteria) : ISpecification<T>
{

    public List<Expression<Func<T, object>>> Includes { get; } = [];

    public List<string> IncludeStrings { get; } = [];

    public List<Func<IQueryable<T>, IIncludableQueryable<T, object>>> IncludeList { get; } = [];

    public bool IsPagingEnabled { get; private set; } = false;

    public string Filter { get; private set; } = string.Empty;

    public bool NoTracking { get; private set; } = false;

    protected BaseSpecification(Expression<Func<T, bool>> criteria, string filter) : this(criteria)
    {
        Filter = filter;
    }

    /// <summary>
    /// Chains through the parameterless constructor, so Criteria stays null and only Filter is set.
    /// </summary>
    protected BaseSpecification(string filter) : this()
    {
        Filter = filter;
    }

    /// <summary>
    /// Passes a null criteria. The null-forgiving operator only silences the nullability warning,
    /// and Criteria is still null at runtime.
    /// </summary>
    protected BaseSpecification() : this(default(Expression<Func<T, bool>>)!)
    {

    }

    /// <summary>
    /// Read-only and set once from the primary-constructor parameter. Merging predicates later
    /// therefore needs a new specification.
    /// </summary>
    public Expression<Func<T, bool>> Criteria { get; } = criteria;

    public Expression<Func<T, object>> OrderBy { get; private set; }

    public Expression<Func<T, object>> OrderByDescending { get; private set; }

    public Expression<Func<T, object>> GroupBy { get; private set; }

    public int Take { get; private set; }

    public int Skip { get; private set; }

    /// <summary>
    /// The only property with a public setter, matching the settable Total on
    /// ISpecification&lt;T&gt;.
    /// </summary>
    public int Total { get; set; }

    protected virtual void SetFilter(string filter)
    {
        Filter = filter;
    }

    protected virtual void AddInclude(Expression<Func<T, object>> includeExpression)
    {
        Includes.Add(includeExpression);
    }

    /// <summary>
    /// This overload is protected internal so that BaseSpecificationExtensions.AddIncludes can
    /// reach it.
    /// </summary>
    protected internal virtual void AddInclude(string includeString)
    {
        IncludeStrings.Add(includeString);
    }

    protected void AddInclude(Func<IQueryable<T>, IIncludableQueryable<T, object>> include)
    {
        IncludeList.Add(include);
    }

    protected internal virtual void ApplyPaging(int pageNumber, int take)
    {
        // Example: page 3 with take 10 gives Skip 20 and Take 10. Page 0 or a negative page counts
        // as page 1, giving Skip 0.
        pageNumber = ((pageNumber > 0) ? (pageNumber - 1) : 0);
        Skip = pageNumber * take;
        Take = take;
        IsPagingEnabled = true;
        // Paging always switches on NoTracking. Nothing in this class sets NoTracking back to
        // false.
        SetNoTracking();
    }

    protected internal virtual void ApplyOrderBy(Expression<Func<T, object>> orderByExpression)
    {
        OrderBy = orderByExpression;
    }

    protected internal virtual void ApplyOrderByDescending(Expression<Func<T, object>> orderByDescendingExpression)
    {
        OrderByDescending = orderByDescendingExpression;
    }

    protected virtual void ApplyGroupBy(Expression<Func<T, object>> groupByExpression)
    {
        GroupBy = groupByExpression;
    }


    public BaseSpecification<T> SetNoTracking()
    {
        NoTracking = true;
        return this;
    }

}
