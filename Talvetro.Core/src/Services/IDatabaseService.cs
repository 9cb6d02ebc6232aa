namespace Talvetro.Services;

/// <summary>
/// Database workspace. <see cref="IDatabaseConnectionStore"/> is the config owner.
/// </summary>
public interface IDatabaseService
{
    /// <summary>Attempts a connection with the given draft's details, without persisting them.</summary>
    Task<DbTestResult> TestAsync(DbConnectionDraft draft, CancellationToken ct = default);

    /// <returns>The connection's browsable objects.</returns>
    Task<DbSchema> GetSchemaAsync(string connId, CancellationToken ct = default);

    /// <returns>One page of table data.</returns>
    Task<DbPage> GetPageAsync(string connId, DbTableRef table, string? where, int page, int pageSize, string? orderBy = null, bool descending = false, CancellationToken ct = default);

    /// <returns>The result of inserting a row.</returns>
    /// <param name="values">Column name → cell text.</param>
    Task<DbWriteResult> InsertAsync(string connId, DbTableRef table, IReadOnlyDictionary<string, string> values, CancellationToken ct = default);

    /// <returns>The result of updating the row matched by <paramref name="key"/>.</returns>
    /// <param name="key">Key column name → value.</param>
    /// <param name="values">Column name → cell text, as for <see cref="InsertAsync"/>.</param>
    Task<DbWriteResult> UpdateAsync(string connId, DbTableRef table, IReadOnlyDictionary<string, string> key, IReadOnlyDictionary<string, string> values, CancellationToken ct = default);

    /// <returns>The result of deleting the row matched by <paramref name="key"/>.</returns>
    /// <param name="key">Key column name → value, as for <see cref="UpdateAsync"/>.</param>
    Task<DbWriteResult> DeleteAsync(string connId, DbTableRef table, IReadOnlyDictionary<string, string> key, CancellationToken ct = default);
}
