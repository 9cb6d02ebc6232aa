/*
 * Bundles a table reference with string-to-string key values as one immutable argument value.
 */
using Npgsql;
using NpgsqlTypes;
using Talvetro.Services;

namespace Talvetro.Tools.Db;

/// <summary>
/// Record equality compares the Key dictionary by reference, not by contents.
/// </summary>
internal sealed record DeleteArgs(DbTableRef Table, Dictionary<string, string> Key);
