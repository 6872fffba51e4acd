/*
 * Maps password reset tokens to the PasswordResetTokens table with a required token of up to 150
 * characters, unique across rows, and ties each token to its user through UserId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.Infrastructure.Persistence.SQL.Data;

namespace LANBERO.CoreTenant.Infrastructure.Data.Configurations
{
    public class PasswordResetTokenConfiguration : EntityTypeConfiguration<PasswordResetToken>
    {
        public override void Configure(EntityTypeBuilder<PasswordResetToken> builder)
        {
            base.Configure(builder);
            builder.ToTable("PasswordResetTokens");

            builder.Property(t => t.Token)
                .IsRequired()
                .HasMaxLength(150);
            builder.HasIndex(t => t.Token)
                .IsUnique();

            // WithMany without a navigation leaves User with no collection of its tokens.
            builder.HasOne(t => t.User)
                .WithMany()
                .HasForeignKey(t => t.UserId);
        }
    }
}
