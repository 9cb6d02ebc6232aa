using System.Diagnostics;
using System.Text.Json;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Tools;

public sealed class RenameToolTests
{
    private static Task<(int Code, string Out, string Err)> Rename(string cwd, params string[] args) =>
        Support.Tools.RunAsync("talvetro-rename", null, cwd, args);

    [Fact]
    public async Task Probe_reports_the_sdk()
    {
        var (code, stdout, _) = await Rename("/tmp", "--probe");
        Assert.Equal(0, code);
        Assert.True(JsonDocument.Parse(stdout).RootElement.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Plans_applies_and_detects_shadows_and_the_sample_still_builds()
    {
        using var dir = new TempDir();
        RenameSample.Write(dir);

        var plan = JsonDocument.Parse((await Rename(dir.Path, "--json", "Sample.csproj")).Out).RootElement;
        var field = Assert.Single(plan.GetProperty("fields").EnumerateArray());
        Assert.Equal(("_count", "count"), (field.GetProperty("field").GetString(), field.GetProperty("rename").GetString()));

        var (code, stdout, _) = await Rename(dir.Path, "--apply", "--json", "Sample.csproj");
        Assert.Equal(0, code);
        Assert.Equal(1, JsonDocument.Parse(stdout).RootElement.GetProperty("renamed").GetInt32());
        var source = File.ReadAllText(Path.Combine(dir.Path, "Counter.cs"));
        Assert.Contains("this.count += count", source);
        Assert.DoesNotContain("_count", source);

        var shadows = JsonDocument.Parse((await Rename(dir.Path, "--detect-shadows", "--json", "Sample.csproj")).Out).RootElement;
        Assert.Equal("Add", Assert.Single(shadows.GetProperty("sites").EnumerateArray()).GetProperty("method").GetString());

        using var build = Process.Start(new ProcessStartInfo("dotnet", "build") { WorkingDirectory = dir.Path, RedirectStandardOutput = true })!;
        await build.StandardOutput.ReadToEndAsync();
        await build.WaitForExitAsync();
        Assert.Equal(0, build.ExitCode);
    }

    [Fact]
    public async Task Without_a_project_prints_usage_and_exits_2()
    {
        var (code, _, stderr) = await Rename("/tmp", "--json");
        Assert.Equal(2, code);
        Assert.StartsWith("usage:", stderr);
    }
}
