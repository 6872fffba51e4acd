/*
 * Maps User on the shared base mapping: required email and name, one role per user, organisation
 * memberships, one account, and unique email.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL.Data;

namespace LANBERO.CoreTenant.Infrastructure.Data.Configurations
{
    public class UserConfiguration : EntityTypeConfiguration<User>
    {
        public override void Configure(EntityTypeBuilder<User> builder)
        {
            base.Configure(builder);

            // Email
            builder.Property(u => u.Email)
                   .IsRequired()
                   .HasMaxLength(256);

            // Name
            builder.Property(p => p.Name)
                .HasMaxLength(150)
               .IsRequired(true);

            // RoleId is required and the Role link below restricts delete, so removing a role
            // still held by a user fails instead of cascading.
            builder.Property(u => u.RoleId)
                   .IsRequired();

            // UserOrganisation and User
            builder.HasMany(u => u.UserOrganisations)
                   .WithOne(uo => uo.User)
                   .HasForeignKey(uo => uo.UserId);

            // Role
            builder.HasOne(u => u.Role)
                .WithMany()
                .HasForeignKey(u => u.RoleId)
                .OnDelete(DeleteBehavior.Restrict);

            // Unique index on Email
            builder.HasIndex(u => new { u.Email })
                   .IsUnique();
            // The one-to-one account link puts the foreign key on UserAccount, so a user row can
            // exist without an account.
            builder.HasOne(o => o.UserAccount)
                .WithOne(o => o.User)
                .HasForeignKey<UserAccount>(o => o.UserId);
        }
    }
}
