/*
 * Handles subscription plans and tenant subscriptions through two generic repositories, both taken
 * from the same unit of work so that they share it. Tenant lookups return the tenant's active
 * subscription with its plan loaded. Plan listing returns only active plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LANBERO.Application.Common.Extensions;
using LANBERO.Application.Common.Sql;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Application.Interfaces;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Infrastructure.Repositories
{
    public class SubscriptionRepository : ISubscriptionRepository
    {
        private readonly IRepository<SubscriptionPlan> _subscriptionPlanRepository;
        private readonly IRepository<Subscription> _subscriptionRepository;

        public SubscriptionRepository(ISqlUnitOfWork sqlUnitOfWork)
        {
            _subscriptionPlanRepository = sqlUnitOfWork.GetRepository<SubscriptionPlan>();
            _subscriptionRepository = sqlUnitOfWork.GetRepository<Subscription>();
        }
        public async Task<SubscriptionPlan?> GetPlanByIdAsync(Guid id) =>
            await _subscriptionPlanRepository.FindById(id);

        public async Task AddPlanAsync(SubscriptionPlan plan) =>
            await _subscriptionPlanRepository.Add(plan);

        public async Task<Subscription?> GetSubscriptionByTenantIdAsync(Guid tenantId)
        {
            // Inactive subscriptions of the tenant are ignored, so a tenant whose only
            // subscriptions are inactive yields no match.
            var specification = new GenericSpecification<Subscription>(s => s.TenantId == tenantId && s.IsActive);
            // The plan is loaded with the subscription so the caller can read plan details without
            // a second query.
            specification.AddIncludes(nameof(Subscription.Plan));

            return await _subscriptionRepository.FirstAsync(specification);
        }

        public async Task AddSubscriptionAsync(Subscription subscription) =>
            await _subscriptionRepository.Add(subscription);
        

        public async Task<List<SubscriptionPlan>> GetAllPlansAsync()
        {
            // Only plans marked active are returned, and they are copied into a List so the caller
            // gets a materialised collection rather than a deferred sequence.
            var plans = await _subscriptionPlanRepository.Find(x => x.IsActive);
            return plans.ToList();
        }
    }
}
