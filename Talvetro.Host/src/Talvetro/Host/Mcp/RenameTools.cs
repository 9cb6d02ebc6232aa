using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Talvetro.Cqrs;
using Talvetro.Operations.Files;
using Talvetro.Services;

namespace Talvetro.Host.Mcp;

/// <summary>
/// Bulk rename of non-public <c>_underscore</c> C# fields across the calling session's workspace to
/// camelCase.
///
/// This writes into the folder. It is therefore gated on the
/// <see cref="McpCapabilityId.Rename"/> capability, with a two-step safety pattern:
///
/// <list type="number">
///   <item><description><see cref="Plan"/> (the <c>read</c> tier) is a dry run: it returns the full list
///   of proposed renames and writes nothing, so the caller can show the user exactly what will change.
///   </description></item>
///   <item><description><see cref="Apply"/> (the <c>write</c> tier) rewrites the source, then returns a
///   verify report with the residual <c>CS0649/CS8618/CS1717</c> diagnostics and the sites where a local
///   now shadows a field.</description></item>
/// </list>
///
/// Both check the capability on every call via <see cref="McpGate.Require"/>.
/// </summary>
[McpServerToolType]
public sealed class RenameTools
{
    private readonly McpGate gate;
    private readonly IDispatcher dispatcher;

    public RenameTools(McpGate gate, IDispatcher dispatcher)
    {
        this.gate = gate;
        this.dispatcher = dispatcher;
    }

    /// <summary>
    /// Plan and Apply are separate tools so that Plan, gated only on the read tier, can show every
    /// rename before anything is written; Apply asks for the write tier.
    /// </summary>
    [McpServerTool(Name = "rename_fields_plan")]
    [Description("Dry run: list every non-public _underscore C# field in the calling session's workspace that would be renamed to camelCase, and its new name. Writes nothing. Requires the C# rename capability's read tier.")]
    public async Task<object> Plan(CancellationToken ct = default)
    {
        // Require checks the capability on every call, and the workspace folder comes from the
        // resolved session, never from a client argument.
        var session = gate.Require(McpCapabilityId.Rename, McpTier.Read);

        var plan = await dispatcher.SendAsync(new GetRenamePlanQuery(session.Folder), ct)
            .ConfigureAwait(false);

        // A query that reports an error becomes an MCP error, so the caller never gets a plan with
        // zero targets that looks like "nothing to rename".
        if (plan.Error is not null)
            throw new McpException(plan.Error);

        // The response is an anonymous object with its own member names, so the tool's output
        // shape stays fixed whatever the plan target type looks like.
        return new
        {
            folder = session.Folder,
            count = plan.Count,
            targets = plan.Targets
                .Select(t => new { type = t.Type, field = t.Field, newName = t.NewName, file = t.File })
                .ToArray(),
            summary = plan.Count == 0
                ? "Nothing to rename."
                : "Dry run — nothing was written. Review this with the user before calling rename_fields_apply; the change is broad, so advise a branch first.",
        };
    }

    [McpServerTool(Name = "rename_fields_apply")]
    [Description(
        "Apply the field renames across the calling session's workspace AND return the verify report " +
        "you must act on: residual CS0649/CS8618/CS1717 from a full non-incremental rebuild, plus sites " +
        "where a local shadows a field. Roslyn's conflict resolver can silently mis-qualify an " +
        "assignment (these still compile), so treat any reported diagnostic as a rename-induced bug and " +
        "review every shadow site. CHANGES SOURCE across many files — requires the C# rename capability's write tier.")]
    public async Task<object> Apply(CancellationToken ct = default)
    {
        var session = gate.Require(McpCapabilityId.Rename, McpTier.Write);

        var result = await dispatcher.SendAsync(new ApplyRenameCommand(session.Folder), ct)
            .ConfigureAwait(false);

        // An Error means the apply failed as a whole. Per-file failures come back in Failed and
        // still produce a report.
        if (result.Error is not null)
            throw new McpException(result.Error);

        var verify = result.Verify;

        return new
        {
            folder = session.Folder,
            renamed = result.Renamed,
            failed = result.Failed,
            verified = new
            {
                buildOk = verify?.BuildOk ?? false,
                available = verify is not null,
                diagnostics = (verify?.Diagnostics ?? Array.Empty<RenameDiagnostic>())
                    .Select(d => new { code = d.Code, file = d.File, line = d.Line, message = d.Message })
                    .ToArray(),
                shadowSites = (verify?.ShadowSites ?? Array.Empty<ShadowSite>())
                    .Select(s => new { file = s.File, line = s.Line, type = s.Type, method = s.Method, field = s.Field })
                    .ToArray(),
            },
            nextSteps = BuildNextSteps(verify),
        };
    }

    /// <summary>
    /// Joins the applicable advice into one string. With no report it returns only the instruction
    /// to rebuild and check by hand.
    /// </summary>
    private static string BuildNextSteps(VerifyReport? verify)
    {
        if (verify is null)
            return "The rename was applied but could not be verified. Rebuild with --no-incremental and review CS0649/CS8618/CS1717 before trusting this.";

        var steps = new List<string>();

        // A failed build comes first, because diagnostics from a broken build say nothing about
        // the rename.
        if (!verify.BuildOk)
            steps.Add("The rebuild did not succeed — fix the build first; the rename is not verified until it does.");

        if (verify.Diagnostics.Count > 0)
            steps.Add($"{verify.Diagnostics.Count} residual diagnostic(s): these are rename-induced bugs, not noise — a constructor assignment was mis-qualified (often a tuple form that became a self-assignment). Fix by qualifying the field side, e.g. (this.a, this.b) = (a, b).");

        if (verify.ShadowSites.Count > 0)
            steps.Add($"{verify.ShadowSites.Count} shadow site(s): open each and confirm every field reference is this.-qualified where a local of the same name is in scope.");

        // The test-suite step is always added, even when nothing was flagged, because assignments
        // the resolver mis-qualified can still compile.
        steps.Add("Then run the test suite — it is the last line of defence against a silent same-type capture.");

        return string.Join(" ", steps);
    }
}
