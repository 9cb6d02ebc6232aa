using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talvetro.Configuration;

namespace Talvetro.Services;

/// <summary>
/// <see cref="IFieldRenameService"/> backed by the bundled <c>talvetro-rename</c> helper, one
/// bounded process per step. Every project file under the folder takes part; paths come back
/// relative to the folder. Failures of the helper are returned as <c>Error</c> values, never
/// thrown, so the caller always has something to show.
/// </summary>
public sealed partial class CliFieldRenameService : IFieldRenameService
{
    /// <summary>Web defaults: the helper writes camelCase names.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Loading a large solution into a workspace takes a while; a rebuild longer still.</summary>
    private static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(10);

    // Upper bound on the captured output of one step.
    private const int MaxOutputChars = 8 * 1024 * 1024;

    /// <summary>
    /// The diagnostics a rename can leave behind: a field never assigned (CS0649), a non-nullable
    /// field left unset (CS8618), and an assignment to itself (CS1717).
    /// </summary>
    private static readonly HashSet<string> VerifyCodes = new(StringComparer.Ordinal) { "CS0649", "CS8618", "CS1717" };

    private readonly IOptionsMonitor<TalvetroOptions> options;
    private readonly ILogger<CliFieldRenameService> logger;

    public CliFieldRenameService(IOptionsMonitor<TalvetroOptions> options, ILogger<CliFieldRenameService> logger)
    {
        this.options = options;
        this.logger = logger;
    }

    public async Task<RenameAvailability> ProbeAsync(CancellationToken ct = default)
    {
        if (!TryResolveExe(out var exe, out var error))
            return new RenameAvailability(false, error);

        var (json, run, runError) = await RunHelperAsync(
            exe, Path.GetDirectoryName(exe)!, ProbeTimeout, ct, "--probe").ConfigureAwait(false);
        if (json is not { } probe)
            return new RenameAvailability(false, runError ?? Describe(run, "probe"));

        // ok=false carries the helper's own explanation (typically: no .NET SDK).
        return probe.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            ? new RenameAvailability(true)
            : new RenameAvailability(false, Text(probe, "message") ?? "The C# rename helper is not usable here.");
    }

    public async Task<RenamePlan> PlanAsync(string folder, CancellationToken ct = default)
    {
        if (!TryPrepare(folder, out var exe, out var projects, out var error))
            return new RenamePlan(0, [], error);

        var (json, run, runError) = await RunHelperAsync(
            exe, folder, RunTimeout, ct, ["--json", .. projects]).ConfigureAwait(false);
        if (json is not { } plan)
            return new RenamePlan(0, [], runError ?? Describe(run, "plan"));
        if (Text(plan, "type") == "error" || run!.ExitCode != 0)
            return new RenamePlan(0, [], Text(plan, "message") ?? Describe(run, "plan"));

        var targets = plan.GetProperty("fields").Deserialize<List<PlanField>>(Json) ?? [];
        return new RenamePlan(
            targets.Count,
            targets.Select(t => new RenameTarget(t.Type, t.Field, t.Rename, t.File is null ? null : Relative(folder, t.File))).ToArray());
    }

    public async Task<RenameApplyResult> ApplyAsync(string folder, CancellationToken ct = default)
    {
        if (!TryPrepare(folder, out var exe, out var projects, out var error))
            return new RenameApplyResult(0, 0, null, error);

        // Exit 1 with a report means some renames failed and the rest were written; no report at
        // all means nothing was written (or the helper crashed).
        var (json, run, runError) = await RunHelperAsync(
            exe, folder, RunTimeout, ct, ["--apply", "--json", .. projects]).ConfigureAwait(false);
        if (json is not { } applied)
            return new RenameApplyResult(0, 0, null, runError ?? Describe(run, "rename"));
        if (Text(applied, "type") != "apply")
            return new RenameApplyResult(0, 0, null, Text(applied, "message") ?? Describe(run, "rename"));

        var renamed = applied.GetProperty("renamed").GetInt32();
        var failed = applied.GetProperty("failed").GetInt32();
        var verify = await VerifyAsync(exe, folder, projects, ct).ConfigureAwait(false);
        return new RenameApplyResult(renamed, failed, verify);
    }

    /// <summary>
    /// A full rebuild for the residual diagnostics, then a shadow scan. Null when either step
    /// could not run: the rename stands, but is unverified.
    /// </summary>
    private async Task<VerifyReport?> VerifyAsync(string exe, string folder, IReadOnlyList<string> projects, CancellationToken ct)
    {
        try
        {
            var buildOk = true;
            var diagnostics = new List<RenameDiagnostic>();
            foreach (var target in BuildTargets(folder, projects))
            {
                var build = await ProcessRunner.RunBoundedAsync(
                    "dotnet", folder, RunTimeout, MaxOutputChars, ct,
                    "build", "--no-incremental", "-tl:off", target).ConfigureAwait(false);
                buildOk &= build.ExitCode == 0;
                diagnostics.AddRange(ParseDiagnostics(build.StdOut, folder));
            }

            var (json, run, runError) = await RunHelperAsync(
                exe, folder, RunTimeout, ct, ["--detect-shadows", "--json", .. projects]).ConfigureAwait(false);
            if (json is not { } shadows || Text(shadows, "type") != "shadows")
            {
                logger.LogWarning("Shadow scan after rename in {Folder} failed: {Error}", folder, runError ?? Describe(run, "shadow scan"));
                return null;
            }

            var sites = (shadows.GetProperty("sites").Deserialize<List<ShadowSite>>(Json) ?? [])
                .Select(s => s with { File = Relative(folder, s.File) })
                .ToArray();
            // The build prints each warning once where it happens and again in its summary.
            return new VerifyReport(buildOk, diagnostics.Distinct().ToArray(), sites);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Verifying the rename in {Folder} failed", folder);
            return null;
        }
    }

    /// <summary>
    /// One build of the folder's only solution when it has exactly one at its top, else one
    /// build per project (a project built twice reports the same diagnostics, merged later).
    /// </summary>
    private static IReadOnlyList<string> BuildTargets(string folder, IReadOnlyList<string> projects)
    {
        var solutions = Directory.EnumerateFiles(folder)
            .Where(DotnetService.IsSolutionFile)
            .ToArray();
        return solutions.Length == 1 ? solutions : projects;
    }

    /// <summary>Lines like <c>path/File.cs(12,9): warning CS1717: message [project]</c>.</summary>
    [GeneratedRegex(@"^\s*(?<file>.+?)\((?<line>\d+),\d+\): (?:warning|error) (?<code>CS\d{4}): (?<msg>.*?)(?: \[[^\]]*\])?\s*$", RegexOptions.Multiline)]
    private static partial Regex DiagnosticPattern();

    private static IEnumerable<RenameDiagnostic> ParseDiagnostics(string output, string folder) =>
        DiagnosticPattern().Matches(output)
            .Where(m => VerifyCodes.Contains(m.Groups["code"].Value))
            .Select(m => new RenameDiagnostic(
                m.Groups["code"].Value,
                Relative(folder, m.Groups["file"].Value),
                int.Parse(m.Groups["line"].Value, System.Globalization.CultureInfo.InvariantCulture),
                m.Groups["msg"].Value));

    /// <summary>The helper and the folder's project files, or a presentable reason why not.</summary>
    private bool TryPrepare(string folder, out string exe, out IReadOnlyList<string> projects, out string? error)
    {
        projects = [];
        exe = "";
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            error = "The folder does not exist.";
            return false;
        }

        // DotnetService's scan also skips dot folders, node_modules and artifacts, and stops near 200.
        projects = DotnetService.ScanProjects(folder).Order(StringComparer.Ordinal).ToArray();
        if (projects.Count == 0)
        {
            error = "No C# project (.csproj) was found in this folder.";
            return false;
        }

        return TryResolveExe(out exe, out error);
    }

    private bool TryResolveExe(out string exe, out string? error)
    {
        try
        {
            exe = BundledCliLocator.Resolve(
                "talvetro-rename", options.CurrentValue.RenameCliPath, "Talvetro__RenameCliPath");
            error = null;
            return true;
        }
        catch (CliNotFoundException ex)
        {
            exe = "";
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs the helper and reads the JSON object it prints (indented, over several lines). The
    /// JSON is null when there is none; the error is set only when the helper could not start.
    /// </summary>
    private async Task<(JsonElement? Json, ProcessResult? Run, string? Error)> RunHelperAsync(
        string exe, string cwd, TimeSpan timeout, CancellationToken ct, params string[] args)
    {
        ProcessResult run;
        try
        {
            run = await ProcessRunner.RunBoundedAsync(exe, cwd, timeout, MaxOutputChars, ct, args).ConfigureAwait(false);
        }
        catch (Win32Exception ex)
        {
            return (null, null, $"Could not start the C# rename helper at '{exe}': {ex.Message}");
        }

        if (run.TimedOut || run.Truncated) return (null, run, null);
        var start = run.StdOut.IndexOf('{');
        if (start < 0) return (null, run, null);
        try
        {
            using var doc = JsonDocument.Parse(run.StdOut.AsMemory(start));
            return (doc.RootElement.Clone(), run, null);
        }
        catch (JsonException ex)
        {
            logger.LogDebug(ex, "Unreadable output from {Exe}", exe);
            return (null, run, null);
        }
    }

    /// <summary>Why a step gave no report: the time limit, or the end of what the helper said.</summary>
    private static string Describe(ProcessResult? run, string step)
    {
        if (run is null) return $"The C# rename {step} did not run.";
        if (run.TimedOut) return $"The C# rename {step} took too long and was stopped.";
        var tail = run.StdErr.Trim();
        if (tail.Length > 2000) tail = "…" + tail[^2000..];
        return tail.Length > 0
            ? $"The C# rename {step} failed (exit {run.ExitCode}): {tail}"
            : $"The C# rename {step} failed (exit {run.ExitCode}).";
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Relative(string folder, string file) =>
        Path.IsPathRooted(file) ? Path.GetRelativePath(folder, file) : file;

    /// <summary>One entry of the helper's plan.</summary>
    private sealed record PlanField(string Type, string Field, string Rename, string? File);
}
