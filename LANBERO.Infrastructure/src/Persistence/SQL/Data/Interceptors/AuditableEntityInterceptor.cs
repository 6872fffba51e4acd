/*
 * Sets audit times on DomainEntity rows just before EF Core saves them. Both the sync and the
 * async save path stamp first and then hand on to the base interceptor. Added entries get
 * CreatedOn and modified ones get LastModifiedOn, so a newly added row keeps LastModifiedOn null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using LANBERO.Domain.Entities;

namespace LANBERO.Infrastructure.Persistence.SQL.Data.Interceptors;

/// <summary>
/// Stamps the creation time of added entities and the modification time of changed ones.
/// </summary>
public class AuditableEntityInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Stamp(DbContext? context)
    {
        if (context == null) return;

        // The clock is read once per save, so every entity saved together carries the same time.
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in context.ChangeTracker.Entries<DomainEntity>())
        {
            if (entry.State == EntityState.Added)
                entry.Entity.CreatedOn = now;
            else if (entry.State == EntityState.Modified)
                entry.Entity.LastModifiedOn = now;
        }
    }
}
