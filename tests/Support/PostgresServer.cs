using System.Diagnostics;

namespace Talvetro.Tests.Support;

/// <summary>
/// A throwaway PostgreSQL cluster from Debian's package, listening on 127.0.0.1 at a free port,
/// shared by the tests of one collection and stopped when they end.
/// </summary>
public sealed class PostgresServer : IDisposable
{
    private readonly string dataDir;
    private readonly string bin;

    public int Port { get; }

    public string ConnectionString => $"Host=127.0.0.1;Port={Port};Username=postgres;Database=talvetro_test";

    public PostgresServer()
    {
        bin = Directory.GetDirectories("/usr/lib/postgresql").OrderDescending().Select(d => Path.Combine(d, "bin")).First();
        dataDir = Path.Combine(Path.GetTempPath(), "talvetro-pg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDir);
        Port = Tools.FreePort();
        if (Environment.UserName == "root") Run("chown", "postgres", dataDir);
        Pg("initdb", "-D", dataDir, "-A", "trust", "-U", "postgres");
        Pg("pg_ctl", "-D", dataDir, "-w", "-l", Path.Combine(dataDir, "log"), "-o",
            $"-p {Port} -k {dataDir} -c listen_addresses=127.0.0.1", "start");
        Pg("createdb", "-h", "127.0.0.1", "-p", Port.ToString(), "-U", "postgres", "talvetro_test");
    }

    /// <summary>Runs SQL through psql against the test database.</summary>
    public void Sql(string sql) =>
        Pg("psql", "-h", "127.0.0.1", "-p", Port.ToString(), "-U", "postgres", "-d", "talvetro_test", "-v", "ON_ERROR_STOP=1", "-c", sql);

    public void Dispose()
    {
        try { Pg("pg_ctl", "-D", dataDir, "-m", "immediate", "stop"); } catch { }
        try { Directory.Delete(dataDir, true); } catch { }
    }

    private void Pg(string tool, params string[] args)
    {
        var exe = Path.Combine(bin, tool);
        if (Environment.UserName == "root") Run("runuser", ["-u", "postgres", "--", exe, .. args]);
        else Run(exe, args);
    }

    private static void Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = "/tmp" };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} failed ({p.ExitCode}): {err.Result}");
    }

}

[CollectionDefinition(Name)]
public sealed class PostgresCollection : ICollectionFixture<PostgresServer>
{
    public const string Name = "postgres";
}
