namespace LANBERO.Domain.Common.Models;

/// <summary>
/// How a filter condition joins the one before it; the filter text carries 1 and 2.
/// </summary>
public enum SearchJoinCondition
{
    None = 0,
    And = 1,
    Or = 2
}
