/*
 * Tests the SQL persistence layer through ISqlUnitOfWork and its repositories, each test on a
 * fresh in-memory SQLite database built by TestHost. Work is split across separate host.In scopes,
 * so a later scope reads what an earlier one saved from the database rather than from that scope's
 * change tracker. The tests cover adding, reading and removing through the generic and domain
 * repositories, transactions and raw SQL, save failures returned as results, specifications that
 * filter, order, page and include, pagination and projection helpers, and the Result.For commit
 * helpers. They also check what a save does to domain events, audit times and the EF model.
 * FailingUnitOfWork supplies a unit of work whose save returns a chosen Result, so the commit
 * helper's duplicate-key branch can be reached.
 */
using System.Linq.Expressions;
using System.Reflection;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using LANBERO.Application.Common.Extensions;
using LANBERO.Application.Common.Sql;
using LANBERO.Application.Interfaces.SQL;
using LANBERO.CoreTenant.Domain.Entities;
using LANBERO.Domain.Entities;
using LANBERO.Domain.ValueObjects;
using LANBERO.Infrastructure.Common.Exceptions;
using LANBERO.Infrastructure.Common.Extensions;
using LANBERO.Infrastructure.Persistence.SQL;

namespace LANBERO.Tests;

/// <summary>
/// Gives the tests a DomainRepository&lt;Role&gt; they can construct directly over a scope's
/// DbContextBase, outside the unit of work.
/// </summary>
public class RoleDomainRepository(DbContextBase context) : DomainRepository<Role>(context);

/// <summary>
/// Target type for the AutoMapper and Select projections in Paginated_lists_and_projections; Name
/// starts empty rather than null.
/// </summary>
public class RoleView
{
    public string Name { get; set; } = "";
}

public class PersistenceTests
{
    /// <summary>
    /// Saves one role per name in a scope of its own, in the order given; callers seed out of
    /// alphabetical order so ordering assertions depend on the query's ORDER BY and not on
    /// insertion order.
    /// </summary>
    private static async Task SeedRolesAsync(TestHost host, params string[] names) => await host.In(async sp =>
    {
        var uow = sp.GetRequiredService<ISqlUnitOfWork>();
        await uow.GetRepository<Role>().AddRange(names.Select(Role.Create));
        await uow.SaveChangesAsync();
    });

    [Fact]
    public async Task UnitOfWork_repository_adds_reads_updates_and_removes()
    {
        using var host = new TestHost();
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            var roles = uow.GetRepository<Role>();
            // Within one unit of work, GetRepository hands back the same instance for the same
            // entity type.
            Assert.Same(roles, uow.GetRepository<Role>());
            await roles.Add(Role.Create("A"));
            await roles.AddRange([Role.Create("B"), Role.Create("C")]);
            // The Result's Value is the number of rows written: A, then B and C, gives 3.
            var saved = await uow.SaveChangesAsync();
            Assert.True(saved.IsSuccess);
            Assert.Equal(3, saved.Value);
        });
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            var roles = uow.GetGenericRepository<Role>();
            Assert.IsType<GenericRepository<Role>>(roles);
            var a = (await roles.FirstAsync(r => r.Name == "A"))!;
            // Assert.Same holds because every lookup in this scope goes through one tracking
            // context, which returns the instance it already tracks for that key.
            Assert.Same(a, await roles.SingleAsync(a.Id));
            Assert.Same(a, await roles.FindById(a.Id));
            Assert.Same(a, await roles.SingleAsync(r => r.Name == "A"));
            // SingleAsync with a predicate gives null when nothing matches, whereas SingleAsync by
            // id throws (see the next test).
            Assert.Null(await roles.SingleAsync(r => r.Name == "Z"));
            Assert.Null(await roles.FindById(Guid.NewGuid()));
            Assert.True(await roles.Contains(r => r.Name == "B"));
            Assert.Equal(3, await roles.Count());
            Assert.Equal(2, await roles.Count(r => r.Name != "A"));
            Assert.Equal(2, (await roles.Find(r => r.Name != "A")).Count());
            // GetQuery returns an IQueryable, so EF's own CountAsync runs on it.
            Assert.Equal(1, await roles.GetQuery(r => r.Name == "C").CountAsync());
            Assert.Equal(3, await roles.GetDbSet().CountAsync());
            roles.Remove(a);
            roles.RemoveRange(await roles.Find(r => r.Name == "B"));
            // Removing A and B deletes two rows, leaving only C for the third scope.
            Assert.Equal(2, (await uow.SaveChangesAsync()).Value);
        });
        var left = await host.In(sp => sp.GetRequiredService<ISqlUnitOfWork>().GetRepository<Role>().Find(r => true));
        Assert.Equal("C", Assert.Single(left).Name);
    }

    [Fact]
    public async Task Repository_lookups_by_id_throw_unless_exactly_one_row()
    {
        using var host = new TestHost();
        await host.In(async sp =>
        {
            var context = sp.GetRequiredService<DbContextBase>();
            var roles = sp.GetRequiredService<ISqlUnitOfWork>().GetRepository<Role>();
            // Unlike FindById, which returns null, SingleAsync(Guid) throws
            // InvalidOperationException when no row has the id.
            await Assert.ThrowsAsync<InvalidOperationException>(() => roles.SingleAsync(Guid.NewGuid()));
            // The domain repository shares the scope's context, so context.SaveChangesAsync writes
            // the role it added.
            var domain = new RoleDomainRepository(context);
            await domain.Add(Role.Create("A"));
            await context.SaveChangesAsync();
            // Find with a specification throws when no row matches and returns the single entity,
            // not a list, when one does.
            await Assert.ThrowsAsync<InvalidOperationException>(() => domain.Find(GenericSpecification<Role>.Build(r => r.Name == "Z")));
            var a = await domain.Find(GenericSpecification<Role>.Build(r => r.Name == "A"));
            Assert.Same(a, await domain.SingleAsync(a.Id));
        });
    }

    [Fact]
    public async Task UnitOfWork_transactions_raw_sql_and_cleared_integration_rows()
    {
        using var host = new TestHost();
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            uow.BeginTransaction();
            await uow.GetRepository<Role>().Add(Role.Create("rolled back"));
            await uow.SaveChangesAsync();
            // The rollback discards "rolled back" even though its SaveChangesAsync had already
            // succeeded inside the transaction.
            uow.RollBackTransaction();
            uow.BeginTransaction();
            await uow.GetRepository<Role>().Add(Role.Create("kept"));
            await uow.GetRepository<IntegrationOutBox>().Add(new IntegrationOutBox { Type = "t" });
            // Only the IntegrationOutBox entry is dropped here: the save writes 1 row (the role
            // "kept"), and the outbox count later reads 0.
            uow.ClearTrackedChanges();
            Assert.Equal(1, (await uow.SaveChangesAsync()).Value);
            uow.CommitTransaction();

            // Raw SQL bypasses change tracking and addresses the table as Role.
            await uow.ExecuteSqlAsync("UPDATE Role SET Name = 'renamed'");
            // A whitespace-only command is accepted without throwing.
            await uow.ExecuteSqlAsync(" ");
            // QuerySqlAsync returns a queryable, so AsNoTracking reads the row as stored and shows
            // the raw rename.
            var read = await uow.QuerySqlAsync<Role>("SELECT * FROM Role").AsNoTracking().ToListAsync();
            Assert.Equal("renamed", Assert.Single(read).Name);
            Assert.Equal(0, await uow.GetRepository<IntegrationOutBox>().Count());

            // CreateCommand gives a DbCommand on the context's connection; SQLite returns COUNT(*)
            // as a long, hence 1L.
            var command = uow.CreateCommand;
            command.CommandText = "SELECT COUNT(*) FROM Role";
            Assert.Equal(1L, await command.ExecuteScalarAsync());
            // GetDbTransaction is awaited to get a DbTransaction on the same connection as the
            // command.
            await using var transaction = await uow.GetDbTransaction;
            Assert.Same(command.Connection, transaction.Connection);
            await uow.GetRepository<Role>().AddRange([Role.Create("in"), Role.Create("transaction")]);
            Assert.True((await uow.SaveChangesAsync()).IsSuccess);
            // Rolling back drops "in" and "transaction", so a fresh scope counts only the renamed
            // "kept" role.
            await transaction.RollbackAsync();
        });
        Assert.Equal(1, await host.In(sp => sp.GetRequiredService<ISqlUnitOfWork>().GetRepository<Role>().Count()));
    }

    [Fact]
    public async Task SaveChanges_failure_is_a_result_not_an_exception()
    {
        using var host = new TestHost();
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            // The random ids reference no rows, so the insert breaks a foreign key; the unit of
            // work returns IsSuccess false, the provider's message and a Value of 0 instead of
            // throwing.
            await uow.GetRepository<UserOrganisation>().Add(new UserOrganisation(Guid.NewGuid(), Guid.NewGuid()));
            var saved = await uow.SaveChangesAsync();
            Assert.False(saved.IsSuccess);
            Assert.Contains("FOREIGN KEY", saved.ErrorMessage);
            Assert.Equal(0, saved.Value);
        });
    }

    [Fact]
    public async Task Specification_filters_orders_pages_includes_and_stops_tracking()
    {
        using var host = new TestHost();
        await SeedRolesAsync(host, "B", "A", "C", "D");
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            var role = (await uow.GetRepository<Role>().FirstAsync(r => r.Name == "A"))!;
            await uow.GetRepository<Permission>().Add(Permission.Create("read", role.Id));
            await uow.SaveChangesAsync();
        });
        await host.In(async sp =>
        {
            var roles = sp.GetRequiredService<ISqlUnitOfWork>().GetRepository<Role>();
            Expression<Func<Role, bool>> notD = r => r.Name != "D";
            // The criteria read (Name != "D" AND Name != "C") OR Name == "C", which matches A, B
            // and C, so the count below is 3.
            var criteria = notD.Merge(r => r.Name != "C").MergeOr(r => r.Name == "C");

            // Descending order gives C, B, A, and the page asserted with these paging arguments is
            // B alone.
            var page = GenericSpecification<Role>.Build(criteria).AddOrderByDesc(r => r.Name).AddPaging(2, 1);
            Assert.Equal(["B"], (await roles.Find(page)).Select(r => r.Name));
            // GetSQL returns the SQL text generated for the specification.
            Assert.Contains("ORDER BY", roles.GetSQL(page));
            Assert.Equal(["A", "B"], (await roles.Find(GenericSpecification<Role>.Build(criteria).AddOrderBy(r => r.Name).AddPaging(0, 2))).Select(r => r.Name));
            Assert.Equal(3, await roles.Count(GenericSpecification<Role>.Build(criteria)));
            Assert.False(await roles.Contains(GenericSpecification<Role>.Build(r => r.Name == "Z")));
            // None of these specification reads leaves an entry in the change tracker.
            Assert.Empty(sp.GetRequiredService<DbContextBase>().ChangeTracker.Entries());

            // Without includes, the Permissions navigation is not loaded and stays empty.
            Assert.Empty((await roles.FirstAsync(GenericSpecification<Role>.Build(r => r.Name == "A")))!.Permissions);
            // AddIncludes takes the navigation by name, which loads the "read" permission saved in
            // the earlier scope.
            var withPermissions = GenericSpecification<Role>.Build(r => r.Name == "A").AddIncludes(nameof(Role.Permissions)).SetNoTracking();
            Assert.Equal("read", Assert.Single((await roles.SingleAsync(withPermissions)).Permissions).Name);
            // A specification built with no criteria matches all four roles.
            Assert.Equal(4, await roles.GetQuery(GenericSpecification<Role>.Build()).CountAsync());
        });
    }

    [Fact]
    public async Task Paginated_lists_and_projections()
    {
        using var host = new TestHost();
        await SeedRolesAsync(host, "A", "B", "C", "D", "E");
        await host.In(async sp =>
        {
            // All five roles in name order, A to E.
            var query = sp.GetRequiredService<ISqlUnitOfWork>().GetRepository<Role>().GetQuery(r => true).OrderBy(r => r.Name);
            var seen = new List<string>();
            // Page 2 of size 2 is C, D; the callback runs once per returned item, and TotalPages 3
            // is 5 items split into pages of 2, rounded up.
            var page = await query.PaginatedListAsync(2, 2, r => seen.Add(r.Name));
            Assert.Equal(["C", "D"], page.Items.Select(r => r.Name));
            Assert.Equal(["C", "D"], seen);
            Assert.Equal((5, 3, 2), (page.TotalCount, page.TotalPages, page.PageNumber));
            // This overload takes the total count as given (40), then page 3 of size 2 skips four
            // rows and returns only E; TotalPages is 40 / 2 = 20.
            var given = await query.PaginatedListAsync(40, 3, 2);
            Assert.Equal(["E"], given.Items.Select(r => r.Name));
            Assert.Equal((40, 20), (given.TotalCount, given.TotalPages));

            var mapping = new MapperConfiguration(c => c.CreateMap<Role, RoleView>());
            // The MapperConfiguration projects each Role to RoleView in the query.
            Assert.Equal(["A", "B", "C", "D", "E"], (await query.ProjectToListAsync<RoleView>(mapping)).Select(v => v.Name));
            // The action runs on each projected item after it is read, so the last name becomes
            // "E!".
            var names = await query.Select(r => new RoleView { Name = r.Name }).ProjectToListAsync(v => v.Name += "!");
            Assert.Equal("E!", names.Last().Name);
        });
    }

    [Fact]
    public async Task Commit_helpers_return_the_result_or_throw_on_a_failed_or_empty_save()
    {
        using var host = new TestHost();
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            await uow.GetRepository<Role>().Add(Role.Create("A"));
            // For saves the pending role and, since at least one row was written, returns a
            // Result<object> holding the given value.
            Assert.Equal("saved", (await Result.Success("x").For(uow, "saved") as Result<object>)!.Value);
            await uow.GetRepository<Role>().Add(Role.Create("B"));
            // On a Result<int>, For returns the supplied value 7 once the save writes a row.
            Assert.Equal(7, (await Result<int>.Success(0).For(uow, 7)).Value);
            // Nothing is pending, so the save writes 0 rows and For throws a plain Exception with
            // this message.
            var empty = await Assert.ThrowsAsync<Exception>(() => Result.Success("x").For(uow));
            Assert.Equal("No changes was made", empty.Message);

            await uow.GetRepository<UserOrganisation>().Add(new UserOrganisation(Guid.NewGuid(), Guid.NewGuid()));
            // A failed save makes For throw with the provider's foreign key message.
            var failed = await Assert.ThrowsAsync<Exception>(() => Result.Success("x").For(uow));
            Assert.Contains("FOREIGN KEY", failed.Message);
        });
        // A failure carrying code 1010 makes For throw DuplicateItemException with the failure's
        // message.
        var duplicate = await Assert.ThrowsAsync<DuplicateItemException>(() => Result.Success("x").For(FailingUnitOfWork.Create(Result<int>.Failure("duplicate key", 1010))));
        Assert.Equal("duplicate key", duplicate.Message);
    }

    [Fact]
    public async Task Save_dispatches_domain_events_stamps_audit_times_and_applies_the_DbConfig()
    {
        var container = new CountingInterceptor();
        using var host = new TestHost(services => services.AddSingleton<ISaveChangesInterceptor>(container));
        var name = Guid.NewGuid().ToString();
        // Interceptor is static and shared by every TestHost, so the test compares against a
        // snapshot rather than an absolute count.
        var saves = TestHost.Interceptor.Saves;
        var organisation = Organisation.Create("Org", "org");
        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            // After the save, the handler has recorded this unique name and the entity's event
            // list has been emptied.
            organisation.AddDomainEvent(new TestEvent(name));
            await uow.GetRepository<Organisation>().Add(organisation);
            await uow.SaveChangesAsync();
        });
        Assert.Contains(name, TestEventHandler.Handled);
        Assert.Empty(organisation.DomainEvents);
        // CreatedOn is stamped on insert, while LastModifiedOn stays null until an update.
        Assert.NotEqual(default, organisation.CreatedOn);
        Assert.Null(organisation.LastModifiedOn);
        Assert.True(TestHost.Interceptor.Saves > saves);
        // The container-registered interceptor belongs to this host only, so it counts exactly
        // this test's saves.
        Assert.Equal(1, container.Saves);

        await host.In(async sp =>
        {
            var uow = sp.GetRequiredService<ISqlUnitOfWork>();
            (await uow.GetRepository<Organisation>().FindById(organisation.Id))!.Deactivate();
            // Saving the deactivated organisation stamps LastModifiedOn and keeps the original
            // CreatedOn.
            await uow.SaveChangesAsync();
            var stored = await uow.GetRepository<Organisation>().GetQuery(o => true).AsNoTracking().SingleAsync();
            Assert.NotNull(stored.LastModifiedOn);
            Assert.Equal(2, container.Saves);
            Assert.Equal(organisation.CreatedOn, stored.CreatedOn);

            // The model carries the "CoreTenant" default schema, maps IntegrationOutBox but not
            // the DomainEntity base type, and gives Role.Name the 400-character limit set by
            // TestHost's string convention.
            var model = sp.GetRequiredService<DbContextBase>().Model;
            Assert.Equal("CoreTenant", model.GetDefaultSchema());
            Assert.NotNull(model.FindEntityType(typeof(IntegrationOutBox)));
            Assert.Null(model.FindEntityType(typeof(DomainEntity)));
            Assert.Equal(400, model.FindEntityType(typeof(Role))!.FindProperty(nameof(Role.Name))!.GetMaxLength());
        });
    }
}

/// <summary>
/// A unit of work whose save returns the given result, for the commit code that SQLite never gives.
/// </summary>
public class FailingUnitOfWork : DispatchProxy
{
    /// <summary>
    /// Set by Create after DispatchProxy has built the instance, since the proxy cannot take
    /// constructor arguments.
    /// </summary>
    private Result<int> _result = null!;

    public static ISqlUnitOfWork Create(Result<int> result)
    {
        // DispatchProxy.Create returns an ISqlUnitOfWork that routes every call to Invoke.
        var unitOfWork = Create<ISqlUnitOfWork, FailingUnitOfWork>();
        ((FailingUnitOfWork)(object)unitOfWork)._result = result;
        return unitOfWork;
    }

    /// <summary>
    /// Only SaveChangesAsync is answered, with a completed task holding the preset result; any
    /// other member throws NotSupportedException.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        targetMethod!.Name == nameof(ISqlUnitOfWork.SaveChangesAsync) ? Task.FromResult(_result) : throw new NotSupportedException();
}
