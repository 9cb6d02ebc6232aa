/*
 * Reads saved profiles per folder, and builds connection strings from a stored id or from an
 * unsaved draft.
 */
namespace Talvetro.Services;

/// <summary>Stores database connections and builds their connection strings.</summary>
public interface IDatabaseConnectionStore
{
    IReadOnlyList<DbConnection> GetForFolder(string folder);

    bool HasAny();

    DbConnection Get(string id);

    DbConnection Save(DbConnectionDraft draft);

    DbConnection SetEnabled(string id, bool enabled);

    void Remove(string id);

    string BuildConnectionString(string id);

    /// <summary>
    /// Works from draft details without saving them first.
    /// </summary>
    string BuildConnectionString(DbConnectionDraft draft);
}
