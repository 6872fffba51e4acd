namespace LANBERO.Domain.Common.Models;

/// <summary>
/// Links a condition to the next one, with the join between them.
/// </summary>
public class FilterLinker
{
    public SearchJoinCondition JoinCondition { get; set; }
    public FilterCondition SearchCondition { get; set; } = null!;
}
