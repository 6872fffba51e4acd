/*
 * Maps the UserOrganisation join between a User and an Organisation on the shared base mapping, in
 * the UserOrganisations table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL.Data;

namespace LANBERO.CoreTenant.Infrastructure.Data.Configurations
{
    public class UserOrganisationConfiguration : EntityTypeConfiguration<UserOrganisation>
    {
        public override void Configure(EntityTypeBuilder<UserOrganisation> builder)
        {
            // The unique UserId and OrganisationId index below stops a user from joining the same
            // organisation twice.
            base.Configure(builder);
            // Configure table name
            builder.ToTable("UserOrganisations");

            // Unique composite index on UserId + OrganisationId
            builder.HasIndex(uo => new { uo.UserId, uo.OrganisationId })
                   .IsUnique();

            // Configure the relationship
            builder.HasOne(uo => uo.User)
                   .WithMany(u => u.UserOrganisations)
                   .HasForeignKey(uo => uo.UserId);
            // Organisation has no navigation back to its memberships, so WithMany takes no
            // argument.
            builder.HasOne(uo => uo.Organisation)
                   .WithMany()
                   .HasForeignKey(uo => uo.OrganisationId);
        }
    }
}
