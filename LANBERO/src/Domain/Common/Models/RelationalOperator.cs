namespace LANBERO.Domain.Common.Models;

/// <summary>
/// The operator tokens of the filter text: equals, contains, greater and less than (or equal).
/// </summary>
public enum RelationalOperator
{
    EQ,
    CNT,
    GT,
    GTE,
    LT,
    LTE
}
