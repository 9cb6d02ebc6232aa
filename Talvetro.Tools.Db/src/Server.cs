using System.Text;
using System.Text.Json;
using Talvetro.Services;

namespace Talvetro.Tools.Db;

/// <summary>
/// The <c>talvetro-db</c> sidecar's server loop: newline-delimited JSON requests on stdin, one
/// response per line on stdout, dispatched to a <see cref="DbCore"/>. Protocol failures are
/// failed responses, never exceptions.
/// </summary>
internal sealed class Server
{
    private const int MaxResponseMiB = 8;
    private const int MaxResponseBytes = MaxResponseMiB * 1024 * 1024;

    private DbCore? core;

    // Only data requests need a live connection — never `open` or `close`.
    private static readonly HashSet<string> ConnectedOps = new(StringComparer.Ordinal)
    {
        Op.Test, Op.Schema, Op.Page, Op.Insert, Op.Update, Op.Delete,
    };

    public async Task<int> RunAsync(CancellationToken ct)
    {
        // Input is read as UTF-8 with no BOM detection, one request per line; the 64 KiB buffer
        // only sizes reads and does not cap line length.
        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), false, 64 * 1024);
        // AutoFlush stays off because WriteAsync flushes once per response, so each reply reaches
        // the orchestrator as one whole line.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false), 64 * 1024)
        {
            AutoFlush = false,
        };
        await using var stdoutScope = stdout.ConfigureAwait(false);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try { line = await stdin.ReadLineAsync(ct).ConfigureAwait(false); }
            // Cancellation ends the read before any EOF could be observed — either is a clean
            // shutdown.
            catch (OperationCanceledException) { break; }
            if (line == null) break; // orchestrator closed stdin — clean shutdown
            // Blank lines get no reply, so a response is never emitted without a request.
            if (string.IsNullOrWhiteSpace(line)) continue;

            var (response, exit) = await HandleAsync(line, ct).ConfigureAwait(false);
            await WriteAsync(stdout, response, ct).ConfigureAwait(false);
            // A close request still gets its success line before the loop ends.
            if (exit) break;
        }

        // Every shutdown path returns 0; per-request failures are reported in responses, not
        // through the exit code.
        return 0;
    }

    private async Task<(Response Response, bool Exit)> HandleAsync(string line, CancellationToken ct)
    {
        Request? req;
        try
        {
            req = JsonSerializer.Deserialize<Request>(line, Protocol.Json);
        }
        catch (JsonException ex)
        {
            // Id 0 is used because no id could be read from an unparseable line.
            return (Response.Fail(0, "Malformed request JSON: " + ex.Message, ErrorCodes.BadRequest), false);
        }

        if (req == null || string.IsNullOrWhiteSpace(req.Op))
            return (Response.Fail(req?.Id ?? 0, "Missing 'op'.", ErrorCodes.BadRequest), false);

        try
        {
            switch (req.Op)
            {
                case Op.Close:
                    return (Response.Success(req.Id, new object()), true);
                case Op.Open:
                    return (Open(req), false);
                default:
                    return (await DispatchAsync(req, ct).ConfigureAwait(false), false);
            }
        }
        catch (JsonException ex)
        {
            // JsonException here comes from Args when the args shape is wrong, so it is reported
            // as the caller's fault, not as internal.
            return (Response.Fail(req.Id, "Invalid args: " + ex.Message, ErrorCodes.BadRequest), false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a response, so shutdown is not
            // masked by the catch-all below.
            throw;
        }
        // Any uncaught driver exception would otherwise become an unhandled crash of the
        // sidecar; return it as a failed response instead.
        catch (Exception ex)
        {
            return (Response.Fail(req.Id, ex.Message, ErrorCodes.Internal), false);
        }
    }

    private Response Open(Request req)
    {
        var args = Args<OpenArgs>(req);
        if (string.IsNullOrWhiteSpace(args.ConnectionString))
            return Response.Fail(req.Id, "Missing connection string.", ErrorCodes.BadRequest);

        // A second open replaces the current core without touching the previous one; later
        // requests use only the newest connection string.
        core = new DbCore(args.Engine, args.ConnectionString);
        return Response.Success(req.Id, new OpenResult(Protocol.Version));
    }

    private async Task<Response> DispatchAsync(Request req, CancellationToken ct)
    {
        // Open and close never reach here, so any name outside this set is unknown, checked before
        // the open state so a typo reports unknown_op rather than not_open.
        if (!ConnectedOps.Contains(req.Op))
            return Response.Fail(req.Id, $"Unknown op '{req.Op}'.", ErrorCodes.UnknownOp);

        if (core == null)
            return Response.Fail(req.Id, "No connection: send 'open' first.", ErrorCodes.NotOpen);

        switch (req.Op)
        {
            case Op.Test:
                return Response.Success(req.Id, await core.TestAsync(ct).ConfigureAwait(false));
            case Op.Schema:
                return Response.Success(req.Id, await core.GetSchemaAsync(ct).ConfigureAwait(false));
            case Op.Page:
            {
                var a = Args<PageArgs>(req);
                return Response.Success(req.Id, await core.GetPageAsync(
                    a.Table, a.Where, a.Page, a.PageSize, a.OrderBy, a.Descending, ct).ConfigureAwait(false));
            }
            case Op.Insert:
            {
                var a = Args<InsertArgs>(req);
                return Response.Success(req.Id, await core.InsertAsync(a.Table, a.Values, ct).ConfigureAwait(false));
            }
            case Op.Update:
            {
                var a = Args<UpdateArgs>(req);
                return Response.Success(req.Id, await core.UpdateAsync(a.Table, a.Key, a.Values, ct).ConfigureAwait(false));
            }
            case Op.Delete:
            {
                var a = Args<DeleteArgs>(req);
                return Response.Success(req.Id, await core.DeleteAsync(a.Table, a.Key, ct).ConfigureAwait(false));
            }
            default:
                // Unreachable while the switch covers every member of ConnectedOps; it keeps the
                // method total if the set grows.
                return Response.Fail(req.Id, $"Unknown op '{req.Op}'.", ErrorCodes.UnknownOp);
        }
    }

    /// <summary>Deserialize a request's typed <c>args</c>; throws <see cref="JsonException"/> on a bad shape.</summary>
    private static T Args<T>(Request req)
    {
        // An absent args and an explicit JSON null are both treated as missing.
        if (req.Args is not { ValueKind: not JsonValueKind.Null } element)
            throw new JsonException("Missing 'args'.");
        return JsonSerializer.Deserialize<T>(element, Protocol.Json)
            ?? throw new JsonException("Invalid 'args'.");
    }

    private static async Task WriteAsync(StreamWriter stdout, Response response, CancellationToken ct)
    {
        // The cap is measured in UTF-8 bytes, the form written to stdout, not in chars; the limit
        // is 8 × 1024 × 1024 = 8,388,608 bytes.
        var json = JsonSerializer.Serialize(response, Protocol.Json);
        // Replace an oversized response with a small error so the reader on the other side is
        // not handed a single enormous line. A single row larger than the cap cannot be
        // returned at all — the fix is caller-side (select fewer columns).
        if (Encoding.UTF8.GetByteCount(json) > MaxResponseBytes)
        {
            // The replacement keeps the original id so the caller can still match the failure to
            // its request.
            json = JsonSerializer.Serialize(
                Response.Fail(response.Id,
                    $"Response exceeds the {MaxResponseMiB} MiB limit — narrow the query " +
                    "(fewer columns, a smaller page, or a filter).",
                    ErrorCodes.TooLarge),
                Protocol.Json);
        }

        await stdout.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false);
        await stdout.FlushAsync(ct).ConfigureAwait(false);
    }
}
