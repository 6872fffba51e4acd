/*
 * Maps UserAccount on top of the shared base mapping: column lengths, required columns, indexes,
 * and a one-to-one link to User.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL.Data;

namespace LANBERO.CoreTenant.Infrastructure.Data.Configurations
{
    public class UserAccountConfiguration : EntityTypeConfiguration<UserAccount>
    {
        public override void Configure(EntityTypeBuilder<UserAccount> builder)
        {
            base.Configure(builder);

            builder.Property(u => u.IsActive)
                .IsRequired();
            // ActivationCode is both required and uniquely indexed, so every account must have its
            // own distinct code.
            builder.HasIndex(p => p.ActivationCode)
                    .IsUnique(true);
            builder.Property(p => p.ActivationCode)
                .HasMaxLength(150)
               .IsRequired(true);
            builder.Property(p => p.OTPCode)
                .HasMaxLength(8)
               .IsRequired(false);
            // datetimeoffset(3) keeps milliseconds and the UTC offset; these three timestamps are
            // nullable.
            builder.Property(p => p.AccountActivatedOn)
                .HasColumnType("datetimeoffset(3)")
                .IsRequired(false);
            builder.Property(p => p.EmailNotifiedOn)
                .HasColumnType("datetimeoffset(3)")
                .IsRequired(false);
            builder.Property(p => p.LastLoginOn)
                .HasColumnType("datetimeoffset(3)")
                .IsRequired(false);
            builder.Property(u => u.PasswordHash)
                .IsRequired()
                .HasMaxLength(300);
            builder.Property(p => p.PasswordSalt)
                .HasMaxLength(150)
                .IsRequired(false);
            // Non-unique index: lookups by OTPCode are indexed, yet two accounts may hold the same
            // code.
            builder.HasIndex(p => p.OTPCode);
            // UserConfiguration maps this same one-to-one link from the User side with the same
            // foreign key.
            builder.HasOne(p => p.User)
                   .WithOne(o => o.UserAccount)
                   .HasForeignKey<UserAccount>(f => f.UserId);
        }
    }
}
