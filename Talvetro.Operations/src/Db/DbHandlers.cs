/*
 * Maps each database query or command onto a single call to one of two dependencies.
 * IDatabaseService handles schema reads, paged reads, row writes and connection tests, and
 * IDatabaseConnectionStore handles the saved connection list. Service-backed handlers return the
 * service's own task and pass the cancellation token through, so awaiting the handler awaits that
 * service call. Store-backed handlers run the store call synchronously and wrap its result with
 * Task.FromResult. Every handler that reads its input first rejects a null query or command with
 * ArgumentNullException before touching a dependency.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Db;

/// <summary>Schema/data reads and row mutations. Each forwards to the catalog-resolving service.</summary>
public sealed class GetDbSchemaQueryHandler : IQueryHandler<GetDbSchemaQuery, DbSchema>
{
    private readonly IDatabaseService service;

    public GetDbSchemaQueryHandler(IDatabaseService service) => this.service = service;

    public Task<DbSchema> HandleAsync(GetDbSchemaQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // ConnId picks the saved connection that the service resolves, and the handler does no
        // lookup of its own.
        return service.GetSchemaAsync(query.ConnId, ct);
    }
}

public sealed class GetDbTablePageQueryHandler : IQueryHandler<GetDbTablePageQuery, DbPage>
{
    private readonly IDatabaseService service;

    public GetDbTablePageQueryHandler(IDatabaseService service) => this.service = service;

    public Task<DbPage> HandleAsync(GetDbTablePageQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // All paging and sorting values pass through untouched, so range checks on Page and
        // PageSize and the meaning of Where, OrderBy and Descending belong to GetPageAsync.
        return service.GetPageAsync(query.ConnId, query.Table, query.Where, query.Page, query.PageSize, query.OrderBy, query.Descending, ct);
    }
}

public sealed class InsertDbRowCommandHandler : ICommandHandler<InsertDbRowCommand, DbWriteResult>
{
    private readonly IDatabaseService service;

    public InsertDbRowCommandHandler(IDatabaseService service) => this.service = service;

    public Task<DbWriteResult> HandleAsync(InsertDbRowCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Insert sends only Values, with no Key, because the row does not exist yet.
        return service.InsertAsync(command.ConnId, command.Table, command.Values, ct);
    }
}

public sealed class UpdateDbRowCommandHandler : ICommandHandler<UpdateDbRowCommand, DbWriteResult>
{
    private readonly IDatabaseService service;

    public UpdateDbRowCommandHandler(IDatabaseService service) => this.service = service;

    public Task<DbWriteResult> HandleAsync(UpdateDbRowCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Update needs both Key, to find the row, and Values, for the new contents, while delete
        // below sends only Key.
        return service.UpdateAsync(command.ConnId, command.Table, command.Key, command.Values, ct);
    }
}

public sealed class DeleteDbRowCommandHandler : ICommandHandler<DeleteDbRowCommand, DbWriteResult>
{
    private readonly IDatabaseService service;

    public DeleteDbRowCommandHandler(IDatabaseService service) => this.service = service;

    public Task<DbWriteResult> HandleAsync(DeleteDbRowCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        return service.DeleteAsync(command.ConnId, command.Table, command.Key, ct);
    }
}

/// <summary>Connection management. Connections live per workspace folder; the draft's Id is null to add new.</summary>
public sealed class ListDbConnectionsQueryHandler : IQueryHandler<ListDbConnectionsQuery, IReadOnlyList<DbConnection>>
{
    private readonly IDatabaseConnectionStore store;

    public ListDbConnectionsQueryHandler(IDatabaseConnectionStore store) => this.store = store;

    public Task<IReadOnlyList<DbConnection>> HandleAsync(ListDbConnectionsQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Only the connections stored for query.Folder are returned.
        return Task.FromResult(store.GetForFolder(query.Folder));
    }
}

public sealed class HasAnyDbConnectionsQueryHandler : IQueryHandler<HasAnyDbConnectionsQuery, bool>
{
    private readonly IDatabaseConnectionStore store;

    public HasAnyDbConnectionsQueryHandler(IDatabaseConnectionStore store) => this.store = store;

    /// <summary>
    /// Unlike the list query, this asks the store with no folder, and the query object is neither
    /// read nor null-checked.
    /// </summary>
    public Task<bool> HandleAsync(HasAnyDbConnectionsQuery query, CancellationToken ct = default) => Task.FromResult(store.HasAny());
}

public sealed class SaveDbConnectionCommandHandler : ICommandHandler<SaveDbConnectionCommand, DbConnection>
{
    private readonly IDatabaseConnectionStore store;

    public SaveDbConnectionCommandHandler(IDatabaseConnectionStore store) => this.store = store;

    public Task<DbConnection> HandleAsync(SaveDbConnectionCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The draft goes to Save as given, and the connection Save returns becomes the result.
        return Task.FromResult(store.Save(command.Draft));
    }
}

public sealed class TestDbConnectionCommandHandler : ICommandHandler<TestDbConnectionCommand, DbTestResult>
{
    private readonly IDatabaseService service;

    public TestDbConnectionCommandHandler(IDatabaseService service) => this.service = service;

    public Task<DbTestResult> HandleAsync(TestDbConnectionCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The test goes to the service with the draft, and this handler writes nothing to the
        // store, so a draft can be tried without saving it here.
        return service.TestAsync(command.Draft, ct);
    }
}

public sealed class SetDbConnectionEnabledCommandHandler : ICommandHandler<SetDbConnectionEnabledCommand, DbConnection>
{
    private readonly IDatabaseConnectionStore store;

    public SetDbConnectionEnabledCommandHandler(IDatabaseConnectionStore store) => this.store = store;

    public Task<DbConnection> HandleAsync(SetDbConnectionEnabledCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The connection returned by SetEnabled, not anything built from the command, is passed
        // back to the caller.
        return Task.FromResult(store.SetEnabled(command.Id, command.Enabled));
    }
}

public sealed class RemoveDbConnectionCommandHandler : ICommandHandler<RemoveDbConnectionCommand>
{
    private readonly IDatabaseConnectionStore store;

    public RemoveDbConnectionCommandHandler(IDatabaseConnectionStore store) => this.store = store;

    public Task HandleAsync(RemoveDbConnectionCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Remove runs synchronously, so any exception it throws reaches the caller directly
        // instead of through the returned task.
        store.Remove(command.Id);
        return Task.CompletedTask;
    }
}
