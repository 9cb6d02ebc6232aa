// DbCore imports both System.Data.Common and Talvetro.Services: the ADO.NET connection and the
// wire-protocol column are the ones it means.
global using DbColumn = Talvetro.Services.DbColumn;
global using DbConnection = System.Data.Common.DbConnection;

namespace Talvetro.Tools.Db;

internal static class Program
{
    /// <summary><c>talvetro-db --serve</c>: serves JSON-line requests on stdin until it closes.</summary>
    public static async Task<int> Main(string[] args)
    {
        if (!args.Contains("--serve"))
        {
            Console.Error.WriteLine("usage: talvetro-db --serve");
            return 2;
        }
        return await new Server().RunAsync(CancellationToken.None);
    }
}
