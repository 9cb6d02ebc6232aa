/*
 * Runs the database connection jobs end to end through the dispatcher, against the Postgres server
 * shared by the test collection and against throwaway SQLite files. Each test builds its own
 * ServiceHost and saves drafts with SaveDbConnectionCommand. The profile id a save returns is then
 * the key for every later schema, page and row call. The tests check that the plain password never
 * appears in the saved file, that connection failures come back as error values, and that row
 * writes need a primary key.
 */
using Talvetro.Operations.Db;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Services;

/// <summary>The database jobs through the Db handlers, DatabaseConnectionStore, CliDatabaseService and talvetro-db.</summary>
[Collection(PostgresCollection.Name)]
public sealed class DatabaseTests(PostgresServer pg)
{
    /// <summary>
    /// Every draft is saved under this folder. Listing by it returns the saved profiles, and
    /// listing by any other folder returns none.
    /// </summary>
    private const string Folder = "/work/acme";

    /// <summary>
    /// Builds a Postgres draft for the local test server. With a null id the save assigns one,
    /// which for "Local PG" shows up as "local-pg" in the listing. The port parameter lets a test
    /// aim the same draft at a closed port.
    /// </summary>
    private DbConnectionDraft PgDraft(int port, string? id = null) =>
        new(id, "Local PG", DbEngine.Postgres, "127.0.0.1", port, "talvetro_test", "postgres", "s3cret-pw", null, Folder, true);

    /// <summary>
    /// SQLite drafts carry only a file path, with host, port, database, user and password all null,
    /// so the saved profile has no secret.
    /// </summary>
    private static DbConnectionDraft SqliteDraft(string file) =>
        new(null, "App db", DbEngine.Sqlite, null, null, null, null, null, file, Folder, true);

    [Fact]
    public async Task Saves_lists_disables_and_removes_profiles_keeping_the_password_encrypted()
    {
        await using var host = new ServiceHost();
        var d = host.Dispatcher;

        var pgConn = await d.SendAsync(new SaveDbConnectionCommand(PgDraft(pg.Port)));
        var lite = await d.SendAsync(new SaveDbConnectionCommand(SqliteDraft("/tmp/app.db")));
        // HasSecret follows whether the draft carried a password: true for the Postgres draft and
        // false for the SQLite one.
        Assert.True(pgConn.HasSecret);
        Assert.False(lite.HasSecret);

        // On disk only the cipher; the store decrypts it when it builds the connection string.
        Assert.DoesNotContain("s3cret-pw", File.ReadAllText(Path.Combine(host.StateDir, "databases.json")));
        // BuildConnectionString is where the plain password comes back. The schema query right
        // after it shows that the rebuilt string opens the database.
        Assert.Contains("s3cret-pw", host.Get<IDatabaseConnectionStore>().BuildConnectionString(pgConn.Id));
        Assert.Null((await d.SendAsync(new GetDbSchemaQuery(pgConn.Id))).Error);

        // Listing order follows save order, and each id is derived from its display name: "Local
        // PG" becomes "local-pg" and "App db" becomes "app-db".
        Assert.Equal(["local-pg", "app-db"], (await d.SendAsync(new ListDbConnectionsQuery(Folder))).Select(c => c.Id));
        Assert.Empty(await d.SendAsync(new ListDbConnectionsQuery("/work/other")));

        // Disabling returns the updated profile without removing it. The SQLite profile therefore
        // still appears in the later listing, with Enabled false.
        Assert.False((await d.SendAsync(new SetDbConnectionEnabledCommand(lite.Id, false))).Enabled);
        await d.SendAsync(new RemoveDbConnectionCommand(pgConn.Id));
        var left = Assert.Single(await d.SendAsync(new ListDbConnectionsQuery(Folder)));
        Assert.Equal((lite.Id, false), (left.Id, left.Enabled));
    }

    [Fact]
    public async Task Testing_a_draft_returns_the_error_instead_of_throwing()
    {
        await using var host = new ServiceHost();
        // A reachable server tests as Ok. The same draft with port 1 yields a result whose Error
        // holds the connect message, and no exception is raised.
        Assert.True((await host.Dispatcher.SendAsync(new TestDbConnectionCommand(PgDraft(pg.Port)))).Ok);

        var wrongPort = await host.Dispatcher.SendAsync(new TestDbConnectionCommand(PgDraft(1)));
        Assert.False(wrongPort.Ok);
        Assert.Contains("Failed to connect to 127.0.0.1:1", wrongPort.Error);

        // A configured helper path that does not exist is reported the same way.
        await using var noTool = new ServiceHost(o => o.DbCliPath = "/nonexistent/talvetro-db");
        // With DbCliPath pointing at a file that doesn't exist, the error names the
        // Talvetro__DbCliPath setting so the user knows which option to change.
        var missing = await noTool.Dispatcher.SendAsync(new TestDbConnectionCommand(PgDraft(pg.Port)));
        Assert.False(missing.Ok);
        Assert.Contains("Talvetro__DbCliPath", missing.Error);
    }

    [Fact]
    public async Task Browses_and_edits_a_sqlite_table_by_primary_key_and_refuses_writes_without_one()
    {
        using var dir = new TempDir();
        // people has an integer primary key and four rows. log has no key, which is what makes the
        // later insert into it fail.
        var file = SqliteFile.Create(Path.Combine(dir.Path, "app.db"),
            "CREATE TABLE people(id INTEGER PRIMARY KEY, name TEXT, age INT);" +
            "INSERT INTO people VALUES (1,'ann',30),(2,'bob',25),(3,'cy',41),(4,'eve',22);" +
            "CREATE TABLE log(msg TEXT);");

        await using var host = new ServiceHost();
        var d = host.Dispatcher;
        var id = (await d.SendAsync(new SaveDbConnectionCommand(SqliteDraft(file)))).Id;
        var people = new DbTableRef(null, "people");

        var schema = await d.SendAsync(new GetDbSchemaQuery(id));
        // The schema's own table order isn't asserted, so the pairs are sorted by name before
        // comparing.
        Assert.Equal([("log", false), ("people", true)], schema.Tables.Select(t => (t.Name, t.HasPk)).OrderBy(t => t.Name));
        Assert.Equal("id", Assert.Single(schema.Tables.Single(t => t.Name == "people").Columns, c => c.IsPk).Name);

        // The filter age > 20 matches all four rows, so Total is 4. A two-row page from offset 0,
        // ordered by age descending, gives cy (41) and then ann (30); r[1] is the name column.
        var page = await d.SendAsync(new GetDbTablePageQuery(id, people, "age > 20", 0, 2, "age", true));
        Assert.Equal(4, page.Total);
        Assert.Equal(["cy", "ann"], page.Rows.Select(r => r[1]));

        // Rows are addressed by maps from column name to string value. Insert takes all the
        // values, update takes the key map and then the changed columns, and delete takes only the
        // key.
        Assert.True((await d.SendAsync(new InsertDbRowCommand(id, people, new Dictionary<string, string?> { ["id"] = "9", ["name"] = "dee", ["age"] = "19" }))).Ok);
        Assert.True((await d.SendAsync(new UpdateDbRowCommand(id, people, new Dictionary<string, string?> { ["id"] = "1" }, new Dictionary<string, string?> { ["age"] = "31" }))).Ok);
        Assert.True((await d.SendAsync(new DeleteDbRowCommand(id, people, new Dictionary<string, string?> { ["id"] = "2" }))).Ok);
        var all = await d.SendAsync(new GetDbTablePageQuery(id, people, null, 0, 10, "id"));
        // After inserting 9, setting ann's age to 31 and deleting bob, the id-ordered page shows
        // each row's cells joined with colons.
        Assert.Equal(["1:ann:31", "3:cy:41", "4:eve:22", "9:dee:19"], all.Rows.Select(r => string.Join(":", r)));

        // log has no primary key, so the insert is refused with an error result and nothing runs.
        var refused = await d.SendAsync(new InsertDbRowCommand(id, new DbTableRef(null, "log"), new Dictionary<string, string?> { ["msg"] = "x" }));
        Assert.False(refused.Ok);
        Assert.Contains("no primary key", refused.Error);
    }
}
