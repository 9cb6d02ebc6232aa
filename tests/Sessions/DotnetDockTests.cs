/*
 * Checks the .NET dock jobs on a small solution written into a SessionHost's folder: a library, an
 * executable that references it, and a .sln declaring Debug and Staging. The workspace query reads
 * that solution. The build action starts a command session, and the test follows its output and
 * exit code. The secrets commands init, save and read back user secrets for the app project.
 * Builds run the real dotnet tool, which is why the build test waits up to three minutes.
 */
using Talvetro.Operations.Dotnet;
using Talvetro.Services;
using Talvetro.Tests.Support;

namespace Talvetro.Tests.Sessions;

/// <summary>The .NET dock's jobs on a two-project sample solution, through the handlers.</summary>
public sealed class DotnetDockTests
{
    /// <summary>
    /// Written as the project-type field of both Project lines in the solution.
    /// </summary>
    private const string Kind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
    /// <summary>
    /// Fixed project ids, so the configuration mappings can name each project.
    /// </summary>
    private const string AppId = "{11111111-1111-1111-1111-111111111111}";
    private const string LibId = "{22222222-2222-2222-2222-222222222222}";

    /// <summary>App (an exe) references Lib; the solution has Debug and Staging.</summary>
    private static string WriteSample(TempDir dir)
    {
        dir.Write("Lib/Lib.csproj", """<Project Sdk="Microsoft.NET.Sdk"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>""");
        dir.Write("Lib/L.cs", "namespace Lib; public static class L { public static int V => 42; }");
        dir.Write("App/App.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <OutputType>Exe</OutputType>
                <TargetFramework>net10.0</TargetFramework>
              </PropertyGroup>
              <ItemGroup><ProjectReference Include="../Lib/Lib.csproj" /></ItemGroup>
            </Project>
            """);
        dir.Write("App/Program.cs", "System.Console.WriteLine(Lib.L.V);");
        // A cross join of two projects, two configurations and two keys gives eight lines such as
        // "{AppId}.Staging|Any CPU.Build.0 = Staging|Any CPU". Each project is thereby active and
        // built in every solution configuration.
        var mappings = string.Concat(
            from id in new[] { AppId, LibId }
            from c in new[] { "Debug", "Staging" }
            from k in new[] { "ActiveCfg", "Build.0" }
            select $"\t\t{id}.{c}|Any CPU.{k} = {c}|Any CPU\n");
        // Backslash separators follow the .sln format. The solution configurations are listed as
        // Debug then Staging, which is the order the workspace query returns.
        dir.Write("Sample.sln",
            "Microsoft Visual Studio Solution File, Format Version 12.00\n" +
            $"Project(\"{Kind}\") = \"App\", \"App\\App.csproj\", \"{AppId}\"\nEndProject\n" +
            $"Project(\"{Kind}\") = \"Lib\", \"Lib\\Lib.csproj\", \"{LibId}\"\nEndProject\n" +
            "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n" +
            "\t\tDebug|Any CPU = Debug|Any CPU\n\t\tStaging|Any CPU = Staging|Any CPU\n\tEndGlobalSection\n" +
            "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n" + mappings + "\tEndGlobalSection\nEndGlobal\n");
        // The App project path is the project argument the secrets commands take.
        return Path.Combine(dir.Path, "App", "App.csproj");
    }

    [Fact]
    public async Task WorkspaceListsProjectsAndConfigurationsAndBuildRunsInACommandSession()
    {
        await using var host = new SessionHost();
        var folder = host.Dir.Path;
        WriteSample(host.Dir);

        var ws = await host.Dispatcher.SendAsync(new GetDotnetWorkspaceQuery(folder));
        Assert.Equal("Sample.sln", ws.SolutionName);
        // The Exe output type makes App Runnable, and Lib, which has none, is a Library. The
        // configurations come from the solution file.
        Assert.Equal([("App", DotnetProjectKind.Runnable), ("Lib", DotnetProjectKind.Library)], ws.Projects.Select(p => (p.Name, p.Kind)));
        Assert.Equal(["Debug", "Staging"], ws.Configurations);

        // Builds with the Staging configuration and no other options. The result carries the id of
        // the command session running the build.
        var run = await host.Dispatcher.SendAsync(new RunDotnetActionCommand(folder, DotnetAction.Build, "Staging", null, null, null, null, null));
        Assert.True(run.Ok, run.Error);
        var session = host.Sessions.Get(run.SessionId!)!;
        // The output reader is started before the exit wait so that both run together. The build
        // must then exit 0 and place App.dll under bin/Staging.
        var output = SessionHost.ReadUntilAsync(session, "Build succeeded");
        Assert.Equal(0, await session.ExitedAsync.WaitAsync(TimeSpan.FromMinutes(3)));
        Assert.Contains("Build succeeded", await output);
        Assert.True(File.Exists(Path.Combine(folder, "App", "bin", "Staging", "net10.0", "App.dll")));
        var row = Assert.Single(host.Sessions.ListForFolder(folder));
        // The command session's row is labelled Build, targets the solution file name, and keeps
        // exit code 0.
        Assert.Equal((SessionKind.Command, "Build", "Sample.sln", 0), (row.Kind, row.CommandLabel, row.CommandTarget, row.ExitCode));
    }

    [Fact]
    public async Task UserSecretsInitSaveTwoAndReadBack()
    {
        await using var host = new SessionHost();
        var folder = host.Dir.Path;
        var app = WriteSample(host.Dir);

        // Init adds a UserSecretsId element to the App project file, which the test reads back.
        Assert.True((await host.Dispatcher.SendAsync(new InitDotnetSecretsCommand(folder, app))).Ok);
        Assert.Contains("<UserSecretsId>", File.ReadAllText(app));

        UserSecret[] entries = [new("Db:Password", "s3cret"), new("Api:Key", "k-1")];
        var saved = await host.Dispatcher.SendAsync(new SaveDotnetSecretsCommand(folder, app, entries));
        Assert.True(saved.Ok, saved.Error);

        var view = await host.Dispatcher.SendAsync(new GetDotnetSecretsQuery(folder, app));
        Assert.True(view.HasId);
        // Both sides are sorted by key, since the read order isn't asserted. The per-project count
        // for App equals the two saved entries.
        Assert.Equal(entries.OrderBy(e => e.Key), view.Entries.OrderBy(e => e.Key));
        Assert.Equal(2, view.Projects.Single(p => p.Name == "App").Count);
    }
}
