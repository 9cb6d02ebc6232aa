using System.Text.Json;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Tools;

[Collection(PostgresCollection.Name)]
public sealed class DbToolTests(PostgresServer pg)
{
    private static async Task<JsonElement[]> ServeAsync(params string[] requests)
    {
        var (code, stdout, _) = await Support.Tools.RunAsync("talvetro-db", string.Join("\n", requests) + "\n", "/tmp", "--serve");
        Assert.Equal(0, code);
        return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToArray();
    }

    private static string Open(string engine, string cs) =>
        JsonSerializer.Serialize(new { id = 1, op = "open", args = new { engine, connectionString = cs } });

    // Every request after open: test, schema, a filtered sorted page, insert, update, delete, then a
    // final page that shows the writes.
    private static readonly string[] Session =
    [
        """{"id":2,"op":"test"}""",
        """{"id":3,"op":"schema"}""",
        """{"id":4,"op":"page","args":{"table":{"name":"people"},"where":"age > 20","page":0,"pageSize":2,"orderBy":"age","descending":true}}""",
        """{"id":5,"op":"insert","args":{"table":{"name":"people"},"values":{"id":"9","name":"dee","age":"19"}}}""",
        """{"id":6,"op":"update","args":{"table":{"name":"people"},"key":{"id":"1"},"values":{"age":"31"}}}""",
        """{"id":7,"op":"delete","args":{"table":{"name":"people"},"key":{"id":"2"}}}""",
        """{"id":8,"op":"page","args":{"table":{"name":"people"},"page":0,"pageSize":10,"orderBy":"id"}}""",
    ];

    private static void AssertSession(JsonElement[] r)
    {
        Assert.All(r, x => Assert.True(x.GetProperty("ok").GetBoolean(), x.ToString()));
        Assert.True(r[1].GetProperty("result").GetProperty("ok").GetBoolean());
        var people = r[2].GetProperty("result").GetProperty("tables").EnumerateArray().Single(t => t.GetProperty("name").GetString() == "people");
        Assert.True(people.GetProperty("hasPk").GetBoolean());
        var page = r[3].GetProperty("result");
        Assert.Equal(4, page.GetProperty("total").GetInt64());
        Assert.Equal(["cy", "ann"], page.GetProperty("rows").EnumerateArray().Select(row => row[1].GetString()));
        foreach (var i in new[] { 4, 5, 6 }) Assert.True(r[i].GetProperty("result").GetProperty("ok").GetBoolean(), r[i].ToString());
        var rows = r[7].GetProperty("result").GetProperty("rows").EnumerateArray().Select(row => $"{row[0]}:{row[1]}:{row[2]}");
        Assert.Equal(["1:ann:31", "3:cy:41", "4:eve:22", "9:dee:19"], rows);
    }

    [Fact]
    public async Task Serves_a_sqlite_file_end_to_end()
    {
        using var dir = new TempDir();
        var file = SqliteFile.Create(Path.Combine(dir.Path, "t.db"),
            "CREATE TABLE people(id INTEGER PRIMARY KEY, name TEXT, age INT);" +
            "INSERT INTO people VALUES (1,'ann',30),(2,'bob',25),(3,'cy',41),(4,'eve',22);");
        AssertSession(await ServeAsync([Open("Sqlite", $"Data Source={file};Mode=ReadWrite"), .. Session]));

        // Test and schema on a missing file report the error and create no file.
        var missing = Path.Combine(dir.Path, "missing.db");
        var r = await ServeAsync(Open("Sqlite", $"Data Source={missing}"), Session[0], Session[1]);
        Assert.False(r[1].GetProperty("result").GetProperty("ok").GetBoolean());
        Assert.NotNull(r[2].GetProperty("result").GetProperty("error").GetString());
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public async Task Serves_a_postgres_database_end_to_end()
    {
        pg.Sql("DROP TABLE IF EXISTS people; CREATE TABLE people(id int PRIMARY KEY, name text, age int, tags text[]);" +
            "INSERT INTO people VALUES (1,'ann',30),(2,'bob',25),(3,'cy',41),(4,'eve',22);");
        var r = await ServeAsync([Open("Postgres", pg.ConnectionString), .. Session,
            """{"id":9,"op":"update","args":{"table":{"name":"people"},"key":{"id":"3"},"values":{"tags":"{a,b}"}}}"""]);
        AssertSession(r);
        // An array column takes its value through a cast to the array type.
        Assert.True(r[8].GetProperty("result").GetProperty("ok").GetBoolean(), r[8].ToString());
    }

    [Fact]
    public async Task Answers_protocol_errors_with_their_codes()
    {
        var r = await ServeAsync(
            """{"id":1,"op":"schema"}""",
            "not json",
            """{"id":2,"op":"open","args":{"engine":"Sqlite","connectionString":"Data Source=:memory:"}}""",
            """{"id":3,"op":"frobnicate"}""",
            """{"id":4,"op":"page","args":{"table":{"name":"sqlite_master"},"where":"1=1; DROP TABLE x","page":0,"pageSize":5}}""");
        Assert.Equal("not_open", r[0].GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("bad_request", r[1].GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("unknown_op", r[3].GetProperty("error").GetProperty("code").GetString());
        Assert.Contains("';'", r[4].GetProperty("result").GetProperty("error").GetString());
    }
}
