namespace LANBERO.Domain.Common.Models;

/// <summary>
/// One parsed condition of a filter; SearchLink chains the next one.
/// </summary>
public class FilterCondition
{
    public string PropertyPath { get; set; } = string.Empty;
    public RelationalOperator RelationalOperator { get; set; }
    public object? PropertyValue { get; set; }
    public SearchJoinCondition JoinCondition { get; set; }
    public FilterLinker? SearchLink { get; set; }
}
