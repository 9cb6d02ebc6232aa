/*
 * Message shapes for the DB tunnel host: a request carries an id, an operation name and optional
 * JSON arguments, and its response echoes that id with either a result or an error. The argument
 * records cover opening a connection, paging, insert and update, and all share one set of
 * serializer options.
 */
namespace Talvetro.Tools.Db;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The wire protocol between the DB tunnel host and this process:
/// requests and responses serialized as JSON.
/// </summary>
internal static class Protocol
{
    public const int Version = 1;

    /// <summary>Hard cap on one data response frame.</summary>
    public const int MaxResponseBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase names with case-insensitive reading, enums travel as strings,
    /// and null properties are left out, so a reply sends only one of result and error.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>
/// Args stays as unparsed JSON and is null when the request sends none.
/// </summary>
internal sealed record Request(int Id, string Op, JsonElement? Args);

internal sealed record ErrorInfo(string Message, string Code);

internal sealed record Response(int Id, bool Ok, object? Result, ErrorInfo? Error)
{
    /// <summary>
    /// Each factory sets exactly one of Result and Error and matches Ok to it.
    /// </summary>
    public static Response Success(int id, object result) => new(id, true, result, null);
    public static Response Fail(int id, string message, string code) =>
        new(id, false, null, new ErrorInfo(message, code));
}

internal sealed record OpenArgs(Talvetro.Services.DbEngine Engine, string ConnectionString);
internal sealed record OpenResult(int Protocol);

internal sealed record PageArgs(
    Talvetro.Services.DbTableRef Table, string? Where,
    int Page, int PageSize, string? OrderBy = null, bool Descending = false);

internal sealed record InsertArgs(
    Talvetro.Services.DbTableRef Table, Dictionary<string, string?> Values);

/// <summary>
/// Key is kept apart from Values, so one map holds the columns that pick out the rows and the other
/// holds the new values.
/// </summary>
internal sealed record UpdateArgs(
    Talvetro.Services.DbTableRef Table,
    Dictionary<string, string?> Key, Dictionary<string, string?> Values);
