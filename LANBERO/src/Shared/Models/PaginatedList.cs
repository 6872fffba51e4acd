using Microsoft.EntityFrameworkCore;

namespace LANBERO.Shared.Models;

/// <summary>
/// One page of items with its 1-based page number and the totals of the whole result.
/// </summary>
public class PaginatedList<T>
{
    public PaginatedList(List<T> items, int totalCount, int pageNumber, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        PageNumber = pageNumber;
        TotalPages = pageSize > 0 ? (int)Math.Ceiling(totalCount / (double)pageSize) : 0;
    }

    public List<T> Items { get; }
    public int PageNumber { get; }
    public int TotalCount { get; }
    public int TotalPages { get; }

    public static async Task<PaginatedList<T>> CreateAsync(IQueryable<T> source, int total, int pageNumber, int pageSize, Action<T>? postFetch)
    {
        var items = await source.Skip((Math.Max(pageNumber, 1) - 1) * pageSize).Take(pageSize).ToListAsync();

        if (postFetch is not null)
            items.ForEach(postFetch);

        return new PaginatedList<T>(items, total, pageNumber, pageSize);
    }

    public static async Task<PaginatedList<T>> CreateAsync(IQueryable<T> source, int pageNumber, int pageSize, Action<T>? postFetch) =>
        await CreateAsync(source, await source.CountAsync(), pageNumber, pageSize, postFetch);

    /// <summary>
    /// For items that are already the requested page.
    /// </summary>
    public static PaginatedList<T> CreateAsync(IReadOnlyCollection<T> items, int total, int page, int pageSize) =>
        new([.. items], total, page, pageSize);
}
