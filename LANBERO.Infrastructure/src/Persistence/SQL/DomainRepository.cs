/*
 * A generic repository for DomainEntity types, built on Repository<T> over a shared DbContextBase.
 * It adds lookup by id and a query by specification that must match one row.
 */
using Microsoft.EntityFrameworkCore;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.Domain.Entities;
using LANBERO.Domain.Interfaces;

namespace LANBERO.Infrastructure.Persistence.SQL;

public abstract class DomainRepository<T>(DbContextBase context) : Repository<T>(context), IDomainRepository<T> where T : DomainEntity
{
    public async Task<T> SingleAsync(Guid id)
    {
        return await base.SingleAsync(id);
    }

    public async Task<T> Find(ISpecification<T> specification)
    {
        // EF Core's SingleAsync throws unless exactly one row matches, so both no match and
        // several matches raise an exception.
        return await ApplySpecification(specification).SingleAsync();
    }
}
