namespace LANBERO.Infrastructure.Persistence.SQL;

/// <summary>
/// The plain repository, under the name the unit of work asks for.
/// </summary>
public class GenericRepository<T>(DbContextBase context) : Repository<T>(context) where T : class
{
}
