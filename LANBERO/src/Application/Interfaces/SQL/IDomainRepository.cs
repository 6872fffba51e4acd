/*
 * Repository contract for Guid lookup and writes. Adds are asynchronous, while removals and
 * updates are synchronous.
 */
namespace LANBERO.Application.Interfaces.SQL;

public interface IDomainRepository<T>
{
    Task<T> SingleAsync(Guid id);
    Task Add(T entity, CancellationToken cancellationToken = default);
    Task AddRange(IEnumerable<T> entities, CancellationToken cancellationToken = default);
    void Remove(T entity);
    void RemoveRange(IEnumerable<T> entities);
    void Update(T entity);
}
