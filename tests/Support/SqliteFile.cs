using Microsoft.Data.Sqlite;

namespace Talvetro.Tests.Support;

/// <summary>A SQLite file a test fills with its own SQL, closed and unpooled so the sidecar can open it.</summary>
public static class SqliteFile
{
    public static string Create(string file, string sql)
    {
        using var c = new SqliteConnection($"Data Source={file};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        return file;
    }
}
