namespace Talvetro.Tools.Db;

/// <summary>The request ops the server answers; the values are what the app sends.</summary>
internal static class Op
{
    public const string Open = "open";
    public const string Close = "close";
    public const string Test = "test";
    public const string Schema = "schema";
    public const string Page = "page";
    public const string Insert = "insert";
    public const string Update = "update";
    public const string Delete = "delete";
}
