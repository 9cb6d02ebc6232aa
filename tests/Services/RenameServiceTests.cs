/*
 * Drives the C# field rename jobs through the dispatcher, on a sample project written to a
 * temporary folder. The first test probes availability, gets a plan of fields to rename, and then
 * applies it. It checks the counts and the verify report that apply returns. The second test
 * checks that a folder with no project file, or a rename tool path that doesn't exist, comes back
 * as an error string and not as an exception.
 */
using Talvetro.Operations.Files;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Services;

/// <summary>The C# rename jobs through the Files handlers, CliFieldRenameService and talvetro-rename.</summary>
public sealed class RenameServiceTests
{
    [Fact]
    public async Task Probes_plans_and_applies_on_a_sample_with_the_verify_report()
    {
        using var dir = new TempDir();
        // Pair.cs is added on top of the sample so that the apply step has a case the renamed code
        // turns into a compiler warning.
        RenameSample.Write(dir);
        // The tuple assignment becomes a self-assignment once renamed: the report must show it.
        dir.Write("Pair.cs", """
            namespace Sample;
            public class Pair
            {
                private int _a, _b;
                public Pair(int a, int b) { (_a, _b) = (a, b); }
                public int Sum => _a + _b;
            }
            """);
        await using var host = new ServiceHost();
        var d = host.Dispatcher;

        Assert.True((await d.SendAsync(new GetRenameAvailabilityQuery())).Available);

        var plan = await d.SendAsync(new GetRenamePlanQuery(dir.Path));
        Assert.Null(plan.Error);
        // Each plan target pairs a field with its new name and its file, as _count to count in
        // Counter.cs shows.
        Assert.Equal(3, plan.Count);
        Assert.Contains(plan.Targets, t => (t.Field, t.NewName, t.File) == ("_count", "count", "Counter.cs"));

        var applied = await d.SendAsync(new ApplyRenameCommand(dir.Path));
        Assert.Null(applied.Error);
        Assert.Equal((3, 0), (applied.Renamed, applied.Failed));
        var verify = Assert.IsType<Talvetro.Services.VerifyReport>(applied.Verify);
        Assert.True(verify.BuildOk);
        Assert.Contains(verify.Diagnostics, x => (x.Code, x.File, x.Line) == ("CS1717", "Pair.cs", 5));
        Assert.Contains(verify.Diagnostics, x => x.Code == "CS0649");
        // Exactly one shadow site is expected: Counter.cs's Add method, for the renamed field
        // count.
        var site = Assert.Single(verify.ShadowSites);
        Assert.Equal(("Counter.cs", "Add", "count"), (site.File, site.Method, site.Field));
    }

    [Fact]
    public async Task A_folder_without_a_project_or_a_missing_tool_answers_with_an_error()
    {
        using var empty = new TempDir();
        await using var host = new ServiceHost();
        // Both the plan and the apply path look for a .csproj in the folder and mention it in
        // their error.
        Assert.Contains(".csproj", (await host.Dispatcher.SendAsync(new GetRenamePlanQuery(empty.Path))).Error);
        Assert.Contains(".csproj", (await host.Dispatcher.SendAsync(new ApplyRenameCommand(empty.Path))).Error);

        using var sample = new TempDir();
        RenameSample.Write(sample);
        await using var noTool = new ServiceHost(o => o.RenameCliPath = "/nonexistent/talvetro-rename");
        var probe = await noTool.Dispatcher.SendAsync(new GetRenameAvailabilityQuery());
        Assert.False(probe.Available);
        Assert.Contains("Talvetro__RenameCliPath", probe.Reason);
        // With the tool missing, the plan query returns the probe's Reason unchanged, so both
        // entry points report the same message.
        Assert.Equal(probe.Reason, (await noTool.Dispatcher.SendAsync(new GetRenamePlanQuery(sample.Path))).Error);
    }
}
