/*
 * Query helpers for paging and list materialization. The paging overloads turn off change tracking
 * and hand off to PaginatedList.CreateAsync, with or without a caller-supplied total. The first
 * ProjectToListAsync uses an AutoMapper configuration to project into the destination type before
 * running the query untracked. The second loads the query as it stands and then runs an optional
 * callback on each loaded item.
 */
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using LANBERO.Shared.Models;

namespace LANBERO.Application.Common.Extensions;
public static class MappingExtensions
{
    /// <summary>
    /// This overload passes the caller's total to CreateAsync, while the next overload passes none.
    /// </summary>
    public static Task<PaginatedList<TDestination>> PaginatedListAsync<TDestination>(
        this IQueryable<TDestination> queryable,
        int total,
        int pageNumber,
        int pageSize,
        Action<TDestination>? postFetch = null
    )
        where TDestination : class => PaginatedList<TDestination>.CreateAsync(queryable.AsNoTracking(), total, pageNumber, pageSize, postFetch);
    public static Task<PaginatedList<TDestination>> PaginatedListAsync<TDestination>(
        this IQueryable<TDestination> queryable,
        int pageNumber,
        int pageSize,
        Action<TDestination>? postFetch = null
    )
        where TDestination : class => PaginatedList<TDestination>.CreateAsync(queryable.AsNoTracking(), pageNumber, pageSize, postFetch);

    public static Task<List<TDestination>> ProjectToListAsync<TDestination>(
        this IQueryable queryable,
        IConfigurationProvider configuration
    ) where TDestination : class => queryable.ProjectTo<TDestination>(configuration).AsNoTracking().ToListAsync();

    public static async Task<List<T>> ProjectToListAsync<T>(
        this IQueryable<T> source,
        Action<T>? postFetch = null)
    {
        var items = await source.ToListAsync();

        if (postFetch is not null)
        {
            // The callback runs once per item and mutates it. ToList builds a new list that holds
            // the same objects in the same order.
            items = items.Select(x => { postFetch(x); return x; }).ToList();
        }

        return items;
    }
}
