/*
 * Maps Tenant to the Tenants table with a required subdomain of at most 100 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.CoreTenant.Domain.Entities;

namespace LANBERO.CoreTenant.Infrastructure.Data.Configurations
{
    public class TenantConfiguration : IEntityTypeConfiguration<Tenant>
    {
        public void Configure(EntityTypeBuilder<Tenant> builder)
        {
            builder.Property(t => t.Subdomain)
                .IsRequired()
                .HasMaxLength(100);

            // The unique index rejects a second tenant with an equal subdomain at save time.
            builder.HasIndex(t => t.Subdomain)
                .IsUnique();

            builder.ToTable("Tenants");
        }
    }
}
