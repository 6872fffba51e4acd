/*
 * Maps subscription plans to the SubscriptionPlans table with a required name of up to 150
 * characters and a decimal price.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL.Data;

namespace LANBERO.CoreTenant.Infrastructure.Data.Configurations
{
    public class SubscriptionPlanConfiguration : EntityTypeConfiguration<SubscriptionPlan>
    {
        public override void Configure(EntityTypeBuilder<SubscriptionPlan> builder)
        {
            base.Configure(builder);
            builder.ToTable("SubscriptionPlans");

            builder.Property(p => p.Name)
                .IsRequired()
                .HasMaxLength(150);
            // Precision 18 with scale 2 keeps two decimal places, such as 19.99, and up to 16
            // digits before the point.
            builder.Property(p => p.Price)
                .HasPrecision(18, 2);
        }
    }
}
