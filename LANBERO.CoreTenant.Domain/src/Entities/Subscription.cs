/*
 * Tracks one subscription linking a tenant id to a plan id, with UTC start and end times and an
 * active flag. The public constructor starts it active at the current UTC time with EndDate null.
 * Cancel clears the flag and stamps EndDate, and a second call moves EndDate to the later time.
 */
using System;

using LANBERO.Domain.Entities;

namespace LANBERO.CoreTenant.Domain.Entities;

public class Subscription : DomainEntity
{
    public Guid TenantId { get; private set; }
    public Guid PlanId { get; private set; }
    public DateTime StartDate { get; private set; }
    public DateTime? EndDate { get; private set; }
    public bool IsActive { get; private set; }

    public SubscriptionPlan Plan { get; private set; }
    public Tenant Tenant { get; private set; }

    public Subscription(Guid tenantId, Guid planId)
    {
        Id = Guid.NewGuid();
        TenantId = tenantId;
        PlanId = planId;
        StartDate = DateTime.UtcNow;
        IsActive = true;
    }

    private Subscription() { }

    public void Cancel()
    {
        IsActive = false;
        EndDate = DateTime.UtcNow;
    }
}
