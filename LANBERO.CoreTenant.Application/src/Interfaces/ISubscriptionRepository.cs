/*
 * Stores subscription plans and tenant subscriptions: plans by id or all at once, and a tenant's
 * subscription by tenant id, which may be null.
 */
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Application.Interfaces
{
    public interface ISubscriptionRepository
    {
        Task<SubscriptionPlan?> GetPlanByIdAsync(Guid id);
        Task AddPlanAsync(SubscriptionPlan plan);
        Task<Subscription?> GetSubscriptionByTenantIdAsync(Guid tenantId);
        Task AddSubscriptionAsync(Subscription subscription);
        Task<List<SubscriptionPlan>> GetAllPlansAsync();
    }
}
