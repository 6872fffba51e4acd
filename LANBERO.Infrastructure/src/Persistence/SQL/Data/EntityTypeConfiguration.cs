using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using LANBERO.Domain.Entities;

namespace LANBERO.Infrastructure.Persistence.SQL.Data;

/// <summary>
/// Shared mapping of domain entities: the key Id, generated on add when not set.
/// </summary>
public abstract class EntityTypeConfiguration<T> : IEntityTypeConfiguration<T> where T : DomainEntity
{
    public virtual void Configure(EntityTypeBuilder<T> builder)
    {
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedOnAdd();
    }
}
