/*
 * Maps subscriptions to the Subscriptions table, each linked to one plan by PlanId and one tenant
 * by TenantId, with no collections on the plan or tenant side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL.Data;

namespace LANBERO.CoreTenant.Infrastructure.Data.Configurations
{
    public class SubscriptionConfiguration : EntityTypeConfiguration<Subscription>
    {
        public override void Configure(EntityTypeBuilder<Subscription> builder)
        {
            base.Configure(builder);
            builder.ToTable("Subscriptions");

            builder.HasOne(s => s.Plan)
                .WithMany()
                .HasForeignKey(s => s.PlanId);
            // In the migration both links cascade, so deleting a plan or a tenant removes its
            // subscriptions.
            builder.HasOne(s => s.Tenant)
                .WithMany()
                .HasForeignKey(s => s.TenantId);
        }
    }
}
